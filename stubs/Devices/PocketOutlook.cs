// Stand-in for Microsoft.WindowsMobile.PocketOutlook (the Pocket Outlook calendar of Windows Mobile).
// Appointments are kept in appointments.xml in the Personal folder, so a later start sees them:
// <Appointments><Appointment Id=".." Subject=".." Body=".." Location=".." Categories=".."
//   Start="2024-05-01T10:00:00" Duration="PT1H30M" ReminderMinutesBeforeStart="15"/>...</Appointments>
namespace Microsoft.WindowsMobile.PocketOutlook
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    public class OutlookSession
    {
        public AppointmentFolder Appointments { get; } = new AppointmentFolder();
    }

    public class AppointmentFolder
    {
        internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "appointments.xml");

        public AppointmentCollection Items => new AppointmentCollection(Load().Select(e => new Appointment(e)));

        internal static List<XElement> Load()
        {
            return File.Exists(FilePath) ? XElement.Load(FilePath).Elements().ToList() : new List<XElement>();
        }

        internal static void Save(IEnumerable<XElement> items)
        {
            new XElement("Appointments", items).Save(FilePath);
        }
    }

    public class AppointmentCollection
    {
        private readonly List<Appointment> items;

        internal AppointmentCollection(IEnumerable<Appointment> items)
        {
            this.items = items.ToList();
        }

        public int Count => items.Count;

        public Appointment this[int index] => items[index];

        /// <summary>Filter of the form [Property] = "value", e.g. [Categories] = "MSM7/42".</summary>
        public AppointmentCollection Restrict(string filter)
        {
            // This stub understands only a single [Property] = "value" test, matched as exact text
            // of the property's string form. The Pocket Outlook restriction also accepts other
            // comparisons such as < and >, and AND/OR combinations.
            Match m = Regex.Match(filter, "^\\[(\\w+)\\]\\s*=\\s*\"(.*)\"$");
            if (!m.Success)
                throw new ArgumentException("Invalid restriction: " + filter);
            var prop = typeof(Appointment).GetProperty(m.Groups[1].Value);
            return new AppointmentCollection(items.Where(a => Convert.ToString(prop.GetValue(a)) == m.Groups[2].Value));
        }

        public Appointment AddNew()
        {
            return new Appointment(null);
        }
    }

    public class Appointment
    {
        private int id;

        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public string Location { get; set; } = "";
        public string Categories { get; set; } = "";
        public DateTime Start { get; set; } = DateTime.Today;
        public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(30);
        public int ReminderMinutesBeforeStart { get; set; } = 15;

        internal Appointment(XElement e)
        {
            if (e == null)
                return;
            id = (int)e.Attribute("Id");
            Subject = (string)e.Attribute("Subject");
            Body = (string)e.Attribute("Body");
            Location = (string)e.Attribute("Location");
            Categories = (string)e.Attribute("Categories");
            Start = (DateTime)e.Attribute("Start");
            Duration = (TimeSpan)e.Attribute("Duration");
            ReminderMinutesBeforeStart = (int)e.Attribute("ReminderMinutesBeforeStart");
        }

        /// <summary>Saves the appointment; a new one gets the next free id.</summary>
        public void Update()
        {
            var all = AppointmentFolder.Load();
            if (id == 0)
                id = all.Select(e => (int)e.Attribute("Id")).DefaultIfEmpty().Max() + 1;
            int i = all.FindIndex(e => (int)e.Attribute("Id") == id);
            var x = new XElement("Appointment", new XAttribute("Id", id), new XAttribute("Subject", Subject ?? ""),
                new XAttribute("Body", Body ?? ""), new XAttribute("Location", Location ?? ""),
                new XAttribute("Categories", Categories ?? ""), new XAttribute("Start", Start),
                new XAttribute("Duration", Duration), new XAttribute("ReminderMinutesBeforeStart", ReminderMinutesBeforeStart));
            if (i < 0)
                all.Add(x);
            else
                all[i] = x;
            AppointmentFolder.Save(all);
        }

        public void Delete()
        {
            var all = AppointmentFolder.Load();
            all.RemoveAll(e => (int)e.Attribute("Id") == id);
            AppointmentFolder.Save(all);
            id = 0;
        }
    }
}
