/*
 * Wraps each query or mutation of the MAIA GraphQL server in a typed call. The public methods
 * build the query text and variables and pass them, with a converter for the answer's single top
 * field, to send. send runs the requests one at a time and folds any error into the returned
 * tuple. Token, set by authenticate and sent as a Bearer header, is the state the calls share, so
 * calls made after a successful authenticate carry it. Pages await a call through DataExecution,
 * which picks their success or error action.
 */
using GraphQL;
using GraphQL.Client.Http;
using Newtonsoft.Json.Linq;
using Plugin.SecureStorage;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyraVan
{
    /// <summary>
    /// Client of the MAIA GraphQL server. Every call answers a MyTuple whose Error is empty on
    /// success; DataExecution turns it into the success or error action of the pages.
    /// </summary>
    static class MAIAInterface
    {
        /// <summary>
        /// Used as the server address only when the MAIA_ENDPOINT environment variable is not set;
        /// authenticate stores this property, not the variable's value.
        /// </summary>
        public static string EndPoint { get; set; }
        /// <summary>
        /// When null or empty, no Authorization header is sent; authenticate sets it and logout
        /// clears it.
        /// </summary>
        public static string Token { get; set; }

        // One request at a time, answered in the order of the calls: the user's courses are
        // loaded before the presences that are added to them.
        static readonly SemaphoreSlim oneAtATime = new SemaphoreSlim(1);

        /// <summary>
        /// Shared course selection; it is spliced into eventFields, so changing it also changes
        /// what each event's nested course carries.
        /// </summary>
        const string courseFields = "id name total_time subject { name type }";
        const string eventFields = "id name start_timestamp end_timestamp event_code course { " + courseFields + " }";

        /// <summary>
        /// Returns true after running success with the value, or false after running error when one
        /// was given; on failure the value is not read.
        /// </summary>
        public static async Task<bool> DataExecution<T>(Task<MyTuple<T>> call, Action<T> success, Action error = null)
        {
            var (value, message) = await call;
            if (message != "")
            {
                error?.Invoke();
                return false;
            }
            success(value);
            return true;
        }

        /// <summary>
        /// Sends the request to EndPoint, or to the MAIA_ENDPOINT setting when it is set, and
        /// converts the value of the answer's only field; any failure becomes the Error.
        /// </summary>
        private static async Task<MyTuple<T>> send<T>(string query, object variables, Func<JToken, T> convert)
        {
            // The wait comes before try so that finally releases only a slot that was taken; a
            // second caller waits here until the first answer has been converted.
            await oneAtATime.WaitAsync();
            try
            {
                // A new client is built for every request, so a changed EndPoint or Token takes
                // effect on the next call.
                var client = new GraphQLHttpClient(Environment.GetEnvironmentVariable("MAIA_ENDPOINT") ?? EndPoint);
                if (!String.IsNullOrEmpty(Token))
                    client.HttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                var response = await client.SendQueryAsync<JObject>(new GraphQLRequest { Query = query, Variables = variables });
                // Only the first GraphQL error's message is kept.
                if (response.Errors != null && response.Errors.Length > 0)
                    return new MyTuple<T> { Error = response.Errors[0].Message };
                // The converter gets the value of the first field under data; for "query {
                // enrollments { ... } }" that is the enrollments array. An exception from the
                // converter is caught below and becomes the Error.
                return new MyTuple<T>(convert(response.Data.Properties().First().Value));
            }
            catch (Exception e)
            {
                // Network, parse and conversion failures all end here, so callers get them as the
                // Error text rather than as exceptions.
                return new MyTuple<T> { Error = e.Message };
            }
            finally
            {
                oneAtATime.Release();
            }
        }

        private static ObservableCollection<Course> toCourses(JToken data) => new ObservableCollection<Course>(data.Select(c => (Course)c));
        private static ObservableCollection<Event> toEvents(JToken data) => new ObservableCollection<Event>(data.Select(e => (Event)e));

        public static Task<MyTuple<ObservableCollection<Year>>> getYears() =>
            send("query { academic_years { id name } }", null, data => new ObservableCollection<Year>(data.Select(y => (Year)y)));

        /// <summary>
        /// On success the token and the endpoint are kept in secure storage for the next start.
        /// </summary>
        public static Task<MyTuple<bool>> authenticate(string username, string password, int yearId) =>
            send("mutation ($username: String!, $password: String!, $year: Int!) { authenticate(username: $username, password: $password, year: $year) }",
                new { username, password, year = yearId },
                data =>
                {
                    // Token is assigned before the null check, so a null answer also clears any
                    // earlier token and gives false.
                    Token = (string)data;
                    if (Token == null)
                        return false;
                    CrossSecureStorage.Current.SetValue("token", Token);
                    // The EndPoint property is stored even when MAIA_ENDPOINT overrode it for the
                    // request.
                    CrossSecureStorage.Current.SetValue("api", EndPoint);
                    return true;
                });

        /// <summary>
        /// A token the server no longer accepts gives a user without id, so a null User.
        /// </summary>
        public static Task<MyTuple<User>> getUserInfo() =>
            send("query { user { id username name surname cf type level email nickname residence_time goal_time } }", null, data => (User)data);

        public static Task<MyTuple<ObservableCollection<Course>>> getEnrollments() =>
            send("query { enrollments { " + courseFields + " } }", null, toCourses);

        public static Task<MyTuple<ObservableCollection<Course>>> canEnrollTo() =>
            send("query { can_enroll_to { " + courseFields + " } }", null, toCourses);

        public static Task<MyTuple<ObservableCollection<Event>>> getPresences() =>
            send("query { presences { " + eventFields + " } }", null, toEvents);

        public static Task<MyTuple<ObservableCollection<Event>>> getPresences(int courseId) =>
            send("query ($course_id: Int!) { presences(course_id: $course_id) { " + eventFields + " } }", new { course_id = courseId }, toEvents);

        public static Task<MyTuple<ObservableCollection<Event>>> getEvents(int eventId) =>
            send("query ($id: Int!) { events(id: $id) { " + eventFields + " } }", new { id = eventId }, toEvents);

        public static Task<MyTuple<bool>> enrollTo(int courseId) =>
            send("mutation ($course_id: Int!) { enroll(course_id: $course_id) }", new { course_id = courseId }, data => (bool)data);

        public static Task<MyTuple<bool>> unenrollFrom(int courseId) =>
            send("mutation ($course_id: Int!) { unenroll(course_id: $course_id) }", new { course_id = courseId }, data => (bool)data);

        public static Task<MyTuple<bool>> requireRegistrationCode(int eventId, string eventCode, int sessionId) =>
            send("mutation ($event_id: Int!, $event_code: String!, $session_id: Int!) { require_registration_code(event_id: $event_id, event_code: $event_code, session_id: $session_id) }",
                new { event_id = eventId, event_code = eventCode, session_id = sessionId }, data => (bool)data);

        public static Task<MyTuple<bool>> signPresence(int eventId, string registrationCode) =>
            send("mutation ($event_id: Int!, $registration_code: String!) { sign_presence(event_id: $event_id, registration_code: $registration_code) }",
                new { event_id = eventId, registration_code = registrationCode }, data => (bool)data);

        public static Task<MyTuple<bool>> signMeal(string mealCode) =>
            send("mutation ($meal_code: String!) { sign_meal(meal_code: $meal_code) }", new { meal_code = mealCode }, data => (bool)data);

        /// <summary>
        /// info is sent as the single variable info, so its properties have to fit the server's
        /// UserInfo input type.
        /// </summary>
        public static Task<MyTuple<bool>> updateInfo(object info) =>
            send("mutation ($info: UserInfo!) { update_info(info: $info) }", new { info }, data => (bool)data);

        /// <summary>
        /// EndPoint is left unchanged; only the two stored keys and the in-memory Token are
        /// cleared.
        /// </summary>
        public static void logout()
        {
            CrossSecureStorage.Current.DeleteKey("token");
            CrossSecureStorage.Current.DeleteKey("api");
            Token = null;
        }
    }
}
