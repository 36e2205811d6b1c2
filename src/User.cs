/*
 * A user record that the Xamarin.Forms UI binds to, built from server JSON through the implicit
 * conversions and refreshed through the MAIAInterface fetch methods. The presence list drives
 * derived state: every event added to or removed from Presences updates Progress and is attached
 * to or detached from the matching course in Enrollments or CanEnrollTo. Courses are kept sorted
 * by CompleteName and events by StartTime. An event is linked to a course only if that course is
 * already loaded when the event enters Presences, so courses should be fetched before presences.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SyraVan
{
    public class User : INotifyPropertyChanged
    {
        public int? Id { get; set; }
        public string Username { get; set; }
        public string Surname { get; set; }
        public string CF { get; set; }

        //FK
        public int Residence_id { get; set; }
        public int Area_id { get; set; }

        public char Type { get; set; }
        /// <summary>
        /// Evaluated on every read by indexing Variables.TypeResolver with the current Type.
        /// </summary>
        public string DisplayType { get { return Variables.TypeResolver[Type]; } }
        public int Level { get; set; }
        // Non presenti nel database ma solo nel json ritornato dal server
        public string Email { get; set; }
        private string name;
        public string Name
        {
            get 
            {
                return name;
            }
            set
            {
                name = value;
                // DisplayName is derived from Nickname, Name and Username, so bound views must
                // also be told it changed; the Nickname setter does the same.
                OnPropertyChanged("Name");
                OnPropertyChanged("DisplayName");
            }
        }

        private string nickname;
        public string Nickname
        {
            get
            {
                return nickname;
            }
            set
            {
                nickname = value;
                OnPropertyChanged("Nickname");
                OnPropertyChanged("DisplayName");
            }
        }

        public string DisplayName { get => getDisplayName(); }
        public int ResidenceTime { get; set; } = 12;
        /// <summary>
        /// Public field: writing it directly skips both the Progress rescaling and the change
        /// notification done by the GoalTime setter.
        /// </summary>
        public float goalTime = 70f;
        public float GoalTime
        {
            get
            {
                // Rounds to the nearest half with Math.Round's default banker's rounding: 70.3
                // gives round(140.6)/2 = 70.5, while 70.25 gives round(140.5)/2 = 70.
                return (float)Math.Round(goalTime * 2f) / 2f;
            }
            set
            {
                // The goal is scaled by ResidenceTime/12: a value of 70 with ResidenceTime 6 gives
                // round(35) = 35. Progress must be rescaled before goalTime is overwritten,
                // because it uses the old goal. For example, Progress 0.5 with an old goal of 70
                // becomes 0.5*70/35 = 1.0. A zero goal resets Progress to 0 rather than dividing
                // by zero.
                float newGoal = (float)Math.Round(value * ResidenceTime / 12f);
                Progress = newGoal == 0f ? 0 : Progress * goalTime / newGoal;
                goalTime = newGoal;
                OnPropertyChanged("GoalTime");
            }
        }

        // Dati calcolati delle presenze
        private double progress;
        public double Progress
        {
            get
            {
                return progress;
            }
            // Private, so Progress changes only through the presence handler and the GoalTime
            // setter.
            private set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public ObservableCollection<Course> Enrollments { get; private set; }
        public ObservableCollection<Course> CanEnrollTo { get; private set; }
        public ObservableCollection<Event> Presences { get; private set; }
       

        public User()
        {
            Progress = 0;
            Presences = new ObservableCollection<Event>();
            Enrollments = new ObservableCollection<Course>();
            CanEnrollTo = new ObservableCollection<Course>();
            Presences.CollectionChanged += Presences_CollectionChanged;
        }

        private void Presences_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each added event contributes Duration/GoalTime: an event lasting 3.5 against a goal
            // of 70 adds 0.05. A Replace action carries both NewItems and OldItems, so it passes
            // through both branches.
            if (e.NewItems != null)
            {
                foreach (Event ev in e.NewItems)
                {
                    Progress += ev.Duration / GoalTime;
                    modifyCoursePresences(ev, true);
                }
            }
            if (e.OldItems != null)
            {
                foreach (Event ev in e.OldItems)
                {
                    Progress -= ev.Duration / GoalTime;
                    modifyCoursePresences(ev, false);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public static implicit operator User(JObject t)
        {
            // A missing or empty "id" yields null instead of a User. In the initializer,
            // ResidenceTime is assigned before GoalTime, so the goal is scaled with the server's
            // residence time. Progress is still 0 at that point, so the rescaling leaves it at 0.
            if (!String.IsNullOrEmpty((string)t.GetValue("id")))
            {
                return new User()
                {
                    Id = (int)t.GetValue("id"),
                    Username = (string)t.GetValue("username"),
                    Surname = (string)t.GetValue("surname"),
                    CF = (string)t.GetValue("cf"),
                    Type = (char)t.GetValue("type"),
                    Level = (int)t.GetValue("level"),
                    Name = (string)t.GetValue("name"),
                    Email = (string)t.GetValue("email"),
                    Nickname = (string)t.GetValue("nickname"),
                    ResidenceTime = (int)t.GetValue("residence_time"),
                    GoalTime = (int)t.GetValue("goal_time")
                };
            }
            return null;
        }


        public static implicit operator User(JToken t)
        {
            // The JObject returned here is turned into a User by the JObject conversion above, so
            // a token without an id also yields null.
            return t.ToObject<JObject>();
        }


        public Task<bool> getPresences()
        {
            return MAIAInterface.DataExecution(MAIAInterface.getPresences(), 
                delegate (ObservableCollection<Event> presences)
                {
                    // Removed one by one, not cleared: a Reset carries no OldItems, so Progress and
                    // the courses' events would keep the old presences.
                    while (Presences.Count > 0)
                        Presences.RemoveAt(Presences.Count - 1);
                    // Each sorted insert raises an Add, which rebuilds Progress and the per-course
                    // event lists from scratch.
                    foreach (var p in presences)
                        SortedInsertInCollection(Presences, p);
                }, null);
        }

        public Task<bool> getEnrollments()
        {
            return MAIAInterface.DataExecution(MAIAInterface.getEnrollments(),
                delegate (ObservableCollection<Course> enrollments)
                {
                    // Enrollments has no change handler, so Clear is enough here. The new course
                    // objects only receive presences as events are later added to Presences.
                    Enrollments.Clear();
                    foreach (Course c in enrollments)
                        SortedInsertInCollection(Enrollments, c);
                }, null);
        }

        public Task<bool> getCanEnroll()
        {
            return MAIAInterface.DataExecution(MAIAInterface.canEnrollTo(),
                delegate (ObservableCollection<Course> canEnrollTo)
                {
                    CanEnrollTo.Clear();
                    foreach (Course c in canEnrollTo)
                        SortedInsertInCollection(CanEnrollTo, c);
                }, null);
        }

        public void MoveCourse(Course course)
        {
            // Moves a course between the two lists in either direction; a course found in neither
            // list leaves both unchanged.
            if (CanEnrollTo.Remove(course))
            {
                SortedInsertInCollection(Enrollments, course);
            }
            else if (Enrollments.Remove(course))
            {
                SortedInsertInCollection(CanEnrollTo, course);
            }
        }

        private void SortedInsertInCollection(ObservableCollection<Course> collection, Course item)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // Inserts before the first name that sorts after the new one, so equal names keep
                // arrival order. For example, inserting "Chem" into ["Art", "Math"] puts it at
                // index 1.
                if (String.Compare(collection[i].CompleteName, item.CompleteName) > 0)
                {
                    collection.Insert(i, item);
                    return;
                }
            }
            collection.Add(item);
        }

        private void SortedInsertInCollection(ObservableCollection<Event> collection, Event item)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // Same placement rule by StartTime; events that start at the same time keep their
                // insertion order.
                if (collection[i].StartTime > item.StartTime)
                {
                    collection.Insert(i, item);
                    return;
                }
            }
            collection.Add(item);
        }

        private void modifyCoursePresences(Event ev, bool add)
        {
            // Enrollments is searched before CanEnrollTo, and only the first course with a
            // matching Id is touched. If neither list has the course, the event changes Progress
            // but no course.
            int id = ev.Course.Id;
            // cicla la prima collezione
            for (int i = 0; i < Enrollments.Count; i++)
            {
                if (Enrollments[i].Id == id)
                {
                    if (add)
                        Enrollments[i].addPresence(ev);
                    else
                        Enrollments[i].Events.Remove(ev);
                    return;
                }
            }
            for (int i = 0; i < CanEnrollTo.Count; i++)
            {
                if (CanEnrollTo[i].Id == id)
                {
                    if (add)
                        CanEnrollTo[i].addPresence(ev);
                    else
                        CanEnrollTo[i].Events.Remove(ev);
                    return;
                }
            }
        }

        // Utilizzabili solo dalla schermata del corso
        private async Task refreshSingleCourse(Course course)
        {
            // Presences are changed only when the call reports no error; otherwise the cached list
            // stays as it was.
            var (presenceCourse, error) = await MAIAInterface.getPresences(course.Id);
            if (error == "")
            {
                for (int i = 0; i < Presences.Count; i++)
                {
                    if (Presences[i].Course.Id == course.Id)
                    {
                        if (!presenceCourse.Contains(Presences[i]))
                        {
                            // Removing shifts later items down, so i is stepped back to examine
                            // the item that moved into this slot. Each Remove also fires the
                            // change handler, which lowers Progress.
                            Presences.Remove(Presences[i]);
                            i--;
                        }
                    }
                }
                for (int i = 0; i < presenceCourse.Count; i++)
                {
                    // Only events missing from Presences are inserted, so events the server still
                    // reports are not counted twice.
                    if (!Presences.Contains(presenceCourse[i]))
                        SortedInsertInCollection(Presences, presenceCourse[i]);
                }
            }
        }

        public async Task<bool> alreadySigned(Event _event)
        {
            // If the refresh fails, the answer comes from the presences already held.
            await refreshSingleCourse(_event.Course);
            return Presences.Contains(_event);
        }

        private string getDisplayName()
        {
            // Priority order is Nickname, then Name, then Username; a null or empty value falls
            // through to the next one.
            if (!String.IsNullOrEmpty(Nickname))
                return Nickname;
            if (!String.IsNullOrEmpty(Name))
                return Name;
            return Username;
        }
    }
}
