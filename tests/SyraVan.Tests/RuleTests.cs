/*
 * Unit-tests the app's model classes (`User`, `Course`, `Event`, `MyTuple`) and one
 * `MAIAInterface` call directly, in the test process itself rather than through a stub program.
 * The helpers build courses and same-day events, and the tests check numbers traced from them. The
 * expected values fix the rules: user progress is attended hours over a goal time, course progress
 * is hours over credits read as minutes, and list order is kept by subject or by start time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyraVan.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, in the app's own classes.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Credits act as minutes: 135 credits are described below as 2h 15m, and 120 credits equal
        /// two hours of progress.
        /// </summary>
        static Course course(int id, string subject, int credits = 120) => new Course { Id = id, Subject = subject, Credits = credits };

        /// <summary>
        /// Every event falls on the same day and starts on the hour, so only the start hour and the
        /// length differ.
        /// </summary>
        static Event ev(int id, Course course, int startHour, double hours) => new Event
        {
            Id = id,
            Course = course,
            StartTime = new DateTime(2026, 10, 5, startHour, 0, 0),
            EndTime = new DateTime(2026, 10, 5, startHour, 0, 0).AddHours(hours)
        };

        [Fact]
        public void UserGoalTimeScalesByResidenceAndRescalesProgress()
        {
            var user = new User();
            user.Presences.Add(ev(1, course(1, "A"), 9, 3.5));
            // The default goal is 70 hours, so 3.5 h gives 3.5 / 70 = 0.05.
            Assert.Equal(0.05, user.Progress, 6);
            user.ResidenceTime = 6;
            user.GoalTime = 70;
            // A set goal is scaled by residence time over 12: with residence 6, 70 × 6 / 12 = 35;
            // the same 3.5 h then gives 0.1. With residence 18, 70 × 18 / 12 = 105.
            Assert.Equal(35f, user.GoalTime);
            Assert.Equal(0.1, user.Progress, 6);
            user.ResidenceTime = 18;
            user.GoalTime = 70;
            Assert.Equal(105f, user.GoalTime);
            user.GoalTime = 0;
            // A zero goal yields zero progress instead of a division result.
            Assert.Equal(0, user.Progress);
        }

        [Fact]
        public void UserPresencesMoveProgressAndTheCourseOfTheEnrolledListFirst()
        {
            var user = new User();
            Course enrolled = course(1, "A"), open = course(1, "A");
            user.Enrollments.Add(enrolled);
            user.CanEnrollTo.Add(open);
            var first = ev(1, enrolled, 9, 7);
            user.Presences.Add(first);
            // A presence whose course is in neither list still counts: 7 h + 7 h over 70 gives
            // 0.2.
            user.Presences.Add(ev(2, course(9, "Z"), 9, 7));
            Assert.Equal(0.2, user.Progress, 6);
            Assert.Single(enrolled.Events);
            // Both courses share id 1, and only the enrolled one receives the event, so the
            // enrolled list is searched first.
            Assert.Empty(open.Events);
            user.Presences.Remove(first);
            Assert.Equal(0.1, user.Progress, 6);
            Assert.Empty(enrolled.Events);
        }

        [Fact]
        public void UserMoveCourseBothWaysInNameOrder()
        {
            var user = new User();
            Course b = course(2, "Beta"), c = course(3, "Gamma"), a = course(1, "Alfa");
            user.Enrollments.Add(b);
            user.Enrollments.Add(c);
            user.CanEnrollTo.Add(a);
            user.MoveCourse(a);
            // The moved course is inserted by subject, ahead of Beta, not appended at the end.
            Assert.Equal(new[] { "Alfa", "Beta", "Gamma" }, user.Enrollments.Select(x => x.Subject));
            Assert.Empty(user.CanEnrollTo);
            user.MoveCourse(c);
            Assert.Equal(new[] { c }, user.CanEnrollTo);
            // A course found in neither list leaves both lists unchanged.
            user.MoveCourse(course(7, "Nessuna"));
            Assert.Equal(2, user.Enrollments.Count);
            Assert.Single(user.CanEnrollTo);
        }

        [Fact]
        public void UserDisplayNameAndConversion()
        {
            var json = JObject.Parse("{\"id\":4,\"username\":\"u\",\"name\":\"Nome\",\"nickname\":null,\"type\":\"S\",\"level\":1,\"residence_time\":6,\"goal_time\":70}");
            // The conversion from `JObject` applies the same residence scaling: 70 × 6 / 12 = 35.
            User user = json;
            Assert.Equal("Nome", user.DisplayName);
            Assert.Equal(35f, user.GoalTime);
            Assert.Equal("Studente", user.DisplayType);
            user.Nickname = "Nick";
            Assert.Equal("Nick", user.DisplayName);
            user.Nickname = user.Name = "";
            // An empty nickname and an empty name count as missing, so the username is used.
            Assert.Equal("u", user.DisplayName);
            // A null id and a null username make the conversion give null.
            Assert.Null((User)JObject.Parse("{\"id\":null,\"username\":null}"));
        }

        [Fact]
        public void CourseProgressNameDescriptionAndEventOrder()
        {
            var c = course(1, new string('x', 49), 135);
            Assert.Equal(49, c.CompleteName.Length);
            // Up to 49 characters are kept whole; 50 are cut to 47 characters plus "...".
            Assert.Equal(new string('x', 47) + "...", course(1, new string('x', 50)).CompleteName);
            Assert.Equal("Questo corso è durato 2h 15m", c.CourseDescription);
            c.Credits = 120;
            c.addPresence(ev(1, c, 11, 1));
            c.addPresence(ev(2, c, 9, 1));
            c.addPresence(ev(3, c, 11, 2));
            // Events are ordered by start time; event 3 shares its start with event 1 but is
            // expected ahead of it.
            Assert.Equal(new[] { 2, 3, 1 }, c.Events.Select(e => e.Id));
            // The events add up to 1 h + 2 h + 1 h = 4 h against 120 credits (2 h), giving 2.0;
            // removing the 2 h event gives 2 / 2 = 1.0.
            Assert.Equal(2.0, c.Progress, 6);
            c.Events.RemoveAt(1);
            Assert.Equal(1.0, c.Progress, 6);
        }

        [Fact]
        public void MyTupleErrorHidesTheValueAndEventDuration()
        {
            Assert.Equal(0, new MyTuple<int>(5) { Error = "no" }.Value);
            // Both cases expect `Value` to read as the type's default, even where only `Value` was
            // set.
            Assert.Null(new MyTuple<string> { Value = "x" }.Value);
            Assert.Equal(1.5, ev(1, null, 9, 1.5).Duration);
        }

        [Fact]
        public async Task DataExecutionRunsTheErrorActionWhenNoServerAnswers()
        {
            // Nothing listens on a port that has just been freed, so the request fails without
            // contacting any server.
            Environment.SetEnvironmentVariable("MAIA_ENDPOINT", $"http://127.0.0.1:{MaiaServer.FreePort()}/graphql-server.php");
            bool success = false, error = false;
            Assert.False(await MAIAInterface.DataExecution(MAIAInterface.getYears(), y => success = true, () => error = true));
            Assert.True(error);
            Assert.False(success);
        }
    }
}
