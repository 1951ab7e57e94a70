/*
 * Thin layer over one Pocket Outlook session that finds, creates, changes and deletes appointments
 * keyed by their Categories string. Lookups go through a Restrict filter, and a single match is
 * required to return an appointment.
 */
using System;
using Microsoft.WindowsMobile.PocketOutlook;

namespace ZENMEZO.Mobile.MSMMotorola
{
    public class POutlook
    {
        protected OutlookSession AOutlookSession = new OutlookSession();

        public AppointmentCollection GetAppointments(String key, String value)
        {
            // Builds a filter such as [Categories] = "MSM7/42" from the key and value.
            return AOutlookSession.Appointments.Items.Restrict(String.Format("[{0}] = \"{1}\"", key, value));
        }

        public Appointment GetAppointment(String Categorie)
        {
            AppointmentCollection XAppointments = GetAppointments("Categories", Categorie);

            // Both zero and several matches return null.
            if (XAppointments.Count == 1)
            {
                return XAppointments[0];
            } else
            {
                return null;
            }
        }

        /// <summary>
        /// The new item is not saved here; a later Update, such as the one in ChangeAppointment,
        /// stores it.
        /// </summary>
        public Appointment CreateAppointment(String Categorie)
        {
            Appointment XAppointment;

            XAppointment = AOutlookSession.Appointments.Items.AddNew();
            XAppointment.Categories = Categorie;
            return XAppointment;
        }

        public Appointment CreateAppointment(String Subject, String Categorie)
        {
            Appointment XAppointment = CreateAppointment(Categorie);

            XAppointment.Subject = Subject;
            // Unlike the single-argument overload, this one saves the appointment right away.
            XAppointment.Update();
            return XAppointment;
        }

        public void ChangeAppointment(Appointment AAppointment, String Subject, String Body, String Location, DateTime Beginn, int Dauer)
        {
            AAppointment.Subject = Subject;
            AAppointment.Body = Body;
            AAppointment.Location = Location;
            AAppointment.Start = Beginn;
            // Dauer is minutes, e.g. 90 gives a duration of 1 hour 30 minutes.
            AAppointment.Duration = new TimeSpan(0, Dauer, 0);
            AAppointment.Update();
        }

        public void DeleteAppointment(Appointment AAppointment)
        {
            AAppointment.Delete();
        }
    }
}
