/*
 * Thin helper over a Pocket Outlook session that finds, creates, changes and deletes appointments.
 * Appointments are found through the text of their Categories field. Each instance opens its own
 * OutlookSession when it is constructed.
 */
using System;
using Microsoft.WindowsMobile.PocketOutlook;

namespace ZENMEZO.Mobile.MSMWM6
{
	public class POutlook 
	{
		protected OutlookSession AOutlookSession = new OutlookSession ();

		public POutlook () : base ()
		{
		}

		public AppointmentCollection GetAppointments(String key, String value)
		{
			// Builds a restriction such as [Categories] = "MSM7/42" and returns every appointment
			// that matches it.
			return AOutlookSession.Appointments.Items.Restrict(String.Format("[{0}] = \"{1}\"", key, value));
		}

		public Appointment GetAppointment(String Categorie)
		{
			AppointmentCollection ACollection;

			ACollection = GetAppointments("Categories", Categorie);
			// Only a single match counts. Zero or several matches give null, and SyncPOutlook then
			// creates another appointment unless Flag is 2.
			if (ACollection.Count == 1)
				return ACollection[0];
			else
				return null;
		}

		public Appointment CreateAppointment(String Categorie)
		{
			Appointment AAppointment;
			
			// This overload leaves the new item unsaved. The two-argument overload and
			// ChangeAppointment call Update.
			AAppointment = AOutlookSession.Appointments.Items.AddNew ();
			AAppointment.Categories = Categorie;
			return AAppointment;

		}
		public Appointment CreateAppointment(String Subject, String Categorie)
		{
			Appointment AAppointment;
			
			AAppointment = CreateAppointment(Categorie);
			AAppointment.Subject = Subject;
			AAppointment.Update();
			return AAppointment;
		}

		public void ChangeAppointment (Appointment AAppointment, String Subject, String Body, String Location, DateTime Beginn, Int32 Dauer)
		{
			AAppointment.Subject = Subject;
			AAppointment.Body = Body;
			AAppointment.Location = Location;
			AAppointment.Start = Beginn;
			// Dauer is taken as minutes, so 90 gives a duration of 1 hour 30 minutes.
			AAppointment.Duration = new TimeSpan (0,Dauer,0);
			AAppointment.Update();
		}

		public void DeleteAppointment (Appointment AAppointment)
		{
			AAppointment.Delete ();
		}

	}
}
