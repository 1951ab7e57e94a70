using System;
using Microsoft.WindowsMobile.PocketOutlook;

namespace ZENMEZO.Mobile.MSMMotorola
{
    public class POutlook
    {
        protected OutlookSession AOutlookSession = new OutlookSession();

        public AppointmentCollection GetAppointments(String key, String value)
        {
            AppointmentCollection XAppointments;

            // The filter has the form [key] = "value", e.g. [Categories] = "MSM7/42"; the
            // collection holds only matching calendar items.
            XAppointments = AOutlookSession.Appointments.Items.Restrict(String.Format("[{0}] = \"{1}\"", key, value));
            return XAppointments;
        }

        public Appointment GetAppointment(String Categorie)
        {
            AppointmentCollection XAppointments = GetAppointments("Categories", Categorie);

            // Only exactly one match counts: no match and several matches both return null.
            if (XAppointments.Count == 1)
            {
                return XAppointments[0];
            } else
            {
                return null;
            }
        }

        /// <summary>
        /// This overload does not call Update, so the caller must save the item, as SyncPOutlook
        /// does through ChangeAppointment.
        /// </summary>
        public Appointment CreateAppointment(String Categorie)
        {
            Microsoft.WindowsMobile.PocketOutlook.Appointment XAppointment;

            XAppointment = (Microsoft.WindowsMobile.PocketOutlook.Appointment)AOutlookSession.Appointments.Items.AddNew();
            XAppointment.Categories = Categorie;
            return XAppointment;
        }

        public Appointment CreateAppointment(String Subject, String Categorie)
        {
            Microsoft.WindowsMobile.PocketOutlook.Appointment XAppointment = CreateAppointment(Categorie);

            XAppointment.Subject = Subject;
            XAppointment.Update();
            return XAppointment;
        }

        /// <summary>
        /// Dauer is in minutes: 90 gives a duration of 1 h 30 min.
        /// </summary>
        public void ChangeAppointment(Appointment AAppointment, String Subject, String Body, String Location, DateTime Beginn, int Dauer)
        {
            (AAppointment as Appointment).Subject = Subject;
            (AAppointment as Appointment).Body = Body;
            (AAppointment as Appointment).Location = Location;
            (AAppointment as Appointment).Start = Beginn;
            (AAppointment as Appointment).Duration = new TimeSpan(0, Dauer, 0);
            (AAppointment as Appointment).Update();
        }

        public void DeleteAppointment(Appointment AAppointment)
        {
            AAppointment.Delete();
        }
    }
}
