/*
 * Models a course built from JSON and tracks how much of its total time the attended events cover.
 * A JObject or JToken converts implicitly to a Course, or to null when the id is missing. Each
 * addition to or removal from Events updates Progress through the collection-changed handler, and
 * each Progress change raises PropertyChanged for bindings. Equality compares Id only.
 */
using Newtonsoft.Json.Linq;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace SyraVan
{
    public class Course : INotifyPropertyChanged, IEquatable<Course>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public int Credits { get; set; }
        public char Type { get; set; }

        private double progress;
        public double Progress { get { return progress; } set { progress = value; OnPropertyChanged(); } }
        public ObservableCollection<Event> Events { get; set; } = new ObservableCollection<Event>();

        /// <summary>
        /// A subject of 50 or more characters is cut to 47 characters plus three dots, so a
        /// 60-character subject becomes 50 characters.
        /// </summary>
        public string CompleteName =>Subject.Length < 50 ? Subject : Subject.Substring(0, 47) + "...";
        /// <summary>
        /// Credits is read as minutes here: 135 gives "2h 15m".
        /// </summary>
        public string CourseDescription => "Questo corso è durato " + (Credits / 60).ToString() + "h " + (Credits % 60) + "m";


        public System.Drawing.Color CourseColor { get { return Variables.PrimaryColor.ToFormsColor(); } }
        public Course()
        {
            Progress = 0;
            Events.CollectionChanged += Events_CollectionChanged;
        }

        private void Events_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each added event adds Duration × 60 / Credits to Progress, so with Credits 120 an
            // event of Duration 1 adds 0.5. A removed event subtracts the same share.
            if (e.NewItems != null)
                foreach (Event item in e.NewItems)
                    Progress += item.Duration * 60.0 / Credits;
            if (e.OldItems != null)
                foreach (Event item in e.OldItems)
                    Progress -= item.Duration * 60.0 / Credits;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public bool Equals(Course other) => other != null && this.Id == other.Id;
        public static implicit operator Course(JObject t)
        {
            // Returns null when "id" is absent or empty instead of building a course.
            if (!String.IsNullOrEmpty((string)t.GetValue("id")))
                return new Course
                {
                    Id = (int)t.GetValue("id"),
                    Name = (string)t.GetValue("name"),
                    Subject = (string)t.SelectToken("subject").SelectToken("name"),
                    Credits = (int)t.SelectToken("total_time"),
                    Type = (char)t.SelectToken("subject").SelectToken("type")
                };
            else return null;

        }
        public static implicit operator Course(JToken t) => t.ToObject<JObject>();

        public void addPresence(Event ev)
        {
            int i = 0;
            // The scan stops at the first event that is not earlier than ev. This keeps Events
            // sorted by StartTime and puts ev before events with the same time. The insert also
            // raises CollectionChanged, which updates Progress.
            while (Events.Count > i && Events[i].StartTime < ev.StartTime)
                i++;
            Events.Insert(i, ev);
        }
    }
}
