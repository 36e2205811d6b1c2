/*
 * Runs the app's jobs end to end in three xUnit classes: most tests start a MaiaServer on a free
 * port, start a Phone against it (sometimes with saved storage, a hosts file or edited server
 * data), feed it text commands through Do, and check the printed screen, alerts and toasts, the
 * secure-storage JSON or canvas pictures saved as PNG. Each test builds its own server and phone
 * and disposes them with using, so no state passes between tests. Within a test the order of
 * commands matters: LogIn comes before any Home command, and an alert must be answered before the
 * next tap.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace SyraVan.Tests
{
    /// <summary>
    /// The jobs of the app, each done as a user does it: the MAIA server stand-in on a free port,
    /// the app on the phone stand-in, typed commands in and the printed screen out.
    /// </summary>
    public class LoginJobTests
    {
        [Fact]
        public void StartPushesTheLoginPageOverHome()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            Assert.Contains("AppCenter started", phone.Started);
            Assert.Contains("== LoginPage \"Login\"", phone.Show());
        }

        [Fact]
        public void YearsLoadWithTheLastChosen()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            // A picker line reads name, items joined by " | ", then "=" and the selected item;
            // here the second of the two years is selected.
            Assert.Contains("picker selYear 2025/2026 | 2026/2027 = 2026/2027", phone.Show());
        }

        [Fact]
        public void UnreachableServerAlertsAndTriesAgain()
        {
            // No server listens on this port yet, so the app's first request at start fails and
            // the alert is already in Started; the server must be created only after the phone, on
            // the same port, for "Riprova" to succeed.
            int port = MaiaServer.FreePort();
            using var phone = new Phone($"http://127.0.0.1:{port}/graphql-server.php", Directory.CreateTempSubdirectory().FullName);
            Assert.Contains("ALERT: Problemi di connessione", phone.Started);
            using var server = new MaiaServer(port);
            phone.Do("answer Riprova");
            Assert.Contains("= 2026/2027", phone.Show());
        }

        [Fact]
        public void LogInShowsHomeAndSavesTheSession()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            string home = phone.LogIn();
            Assert.Contains("label lblUsername Ecco come stai andando, Super Mario", home);
            Assert.Contains("canvas progressBar", home);
            var saved = JObject.Parse(phone.SecureStorage);
            // The token must be exactly 32 upper-case hexadecimal characters.
            Assert.Matches("^[0-9A-F]{32}$", (string)saved["token"]);
            // The saved api is the URL of the first server choice, not server.EndPoint, which the
            // phone actually talks to in this test.
            Assert.Equal("https://www.portal-host.example/maia-server/graphql-server.php", (string)saved["api"]);
        }

        [Fact]
        public void EmptyFieldWrongPasswordAndFocus()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            // Tapping with only the user filled raises no alert and disables nothing: an empty
            // password stops the login silently.
            string screen = phone.Do("type txtUser mrossi", "tap btnAuthenticate", "show");
            Assert.DoesNotContain("disabled", screen);
            Assert.DoesNotContain("ALERT", screen);
            Assert.Contains("ALERT: Errore: Autenticazione fallita", phone.Do("type txtPassword sbagliata", "tap btnAuthenticate"));
            // Focusing the password shifts MainContent upwards, which the screen prints as a
            // negative move.
            Assert.Matches(@"layout MainContent moved by -\d+", phone.Do("answer OK", "focus txtPassword", "show"));

            // A server with no academic year: no year chosen is an empty field too.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Program.Root, "stubs", "MaiaServer", "data.json")));
            // With an empty year list the picker has no items, so its line reads "selYear  =
            // none", with two spaces where the items would be.
            data["academic_years"] = new JArray();
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data.json");
            File.WriteAllText(file, data.ToString());
            // A second server on its own free port serves the edited copy of data.json; the file
            // in the stubs folder is left unchanged.
            using var noYears = new MaiaServer(MaiaServer.FreePort(), file);
            using var noYear = Phone.Start(noYears);
            screen = noYear.Do("type txtUser mrossi", "type txtPassword studente", "tap btnAuthenticate", "show");
            Assert.Contains("picker selYear  = none", screen);
            // A login with no year chosen must neither print an exception nor leave controls
            // disabled.
            Assert.DoesNotContain("exception", screen);
            Assert.DoesNotContain("disabled", screen);
        }

        [Fact]
        public void SavedSessionGoesHomeUntilTheServerForgetsIt()
        {
            string storage;
            using (var server = new MaiaServer(MaiaServer.FreePort()))
            {
                using (var phone = Phone.Start(server))
                {
                    phone.LogIn();
                    // Storage is kept after the first phone is disposed, so the next Phone.Start
                    // can resume from what the first one saved.
                    storage = phone.Storage;
                }
                using (var again = Phone.Start(server, storage))
                    Assert.Contains("Ecco come stai andando, Super Mario", again.Show());
            }
            // A new server does not know the saved token, so the same storage now falls back to
            // the login page with the years loaded.
            using var restarted = new MaiaServer(MaiaServer.FreePort());
            using var forgotten = Phone.Start(restarted, storage);
            string screen = forgotten.Show();
            Assert.Contains("== LoginPage", screen);
            Assert.Contains("= 2026/2027", screen);
        }

        [Fact]
        public void ServerChoiceWhereTheLocalServerResolves()
        {
            string hosts = Path.Combine(Directory.CreateTempSubdirectory().FullName, "hosts");
            File.WriteAllText(hosts, "127.0.0.1 localhost\n127.0.0.1 local-server.example\n");
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server, hosts: hosts);
            Assert.Contains("picker selAPI Residenza Centrale | Locale = Residenza Centrale", phone.Show());
            phone.Do("pick selAPI Locale");
            Assert.Contains("= 2026/2027", phone.Show());
            phone.LogIn();
            // After the local choice, the URL saved at login is the local server's URL.
            Assert.Equal("http://local-server.example/graphql-server.php", (string)JObject.Parse(phone.SecureStorage)["api"]);
        }

        [Fact]
        public void BackTwiceWithinTwoSecondsClosesTheLoginPage()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            // The first back only shows the toast.
            Assert.Contains("TOAST: Premi di nuovo per uscire", phone.Do("back"));
            // After 2.5 s, longer than the two-second window, back shows the toast again instead
            // of closing the page.
            Assert.Contains("TOAST: Premi di nuovo per uscire", phone.Do("wait 2.5", "back"));
            Assert.Contains("== LoginPage", phone.Show());
            // A third back inside the window closes the login page and leaves Home, which shows no
            // user name because nobody is logged in.
            string home = phone.Do("back", "show");
            Assert.Contains("== Home", home);
            Assert.DoesNotContain("lblUsername", home);
        }
    }

    public class HomeJobTests
    {
        static readonly SKColor primary = Variables.PrimaryColor;

        /// <summary>
        /// Counts only pixels exactly equal to the primary colour, so blended edge pixels of
        /// another shade are left out.
        /// </summary>
        static int primaryPixels(string png)
        {
            using var bitmap = SKBitmap.Decode(png);
            return bitmap.Pixels.Count(p => p == primary);
        }

        [Fact]
        public void RingArcAndLabelTurns()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            var size = Regex.Match(phone.LogIn(), @"canvas progressBar (\d+)x(\d+)");
            int width = int.Parse(size.Groups[1].Value), height = int.Parse(size.Groups[2].Value);
            string png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ring.png");
            phone.Do("save progressBar " + png);
            using var ring = SKBitmap.Decode(png);
            // 5 hours of 70: the arc from 135 degrees is filled for 270 * 5 / 70 = 19 degrees.
            int radius = System.Math.Min(width / 2, height / 2) * 4 / 5;
            // Screen y grows downwards, so angles run clockwise from the right and 135 degrees is
            // lower left; the filled arc covers 135 to 154 degrees, which puts 145 inside it and
            // 170 outside.
            SKColor at(double degrees) => ring.GetPixel(width / 2 + (int)(radius * System.Math.Cos(degrees * System.Math.PI / 180)),
                height / 2 + (int)(radius * System.Math.Sin(degrees * System.Math.PI / 180)));
            Assert.Equal(primary, at(145));
            Assert.Equal(Variables.ColorInactiveOpaque, at(170));
            // Each of the three buttons turns the infoProgress canvas to its own angle: -120, 120
            // and 0.
            Assert.Contains("canvas infoProgress 245x300 rotation -120", phone.Do("tap btnDone", "show"));
            Assert.Contains("canvas infoProgress 245x300 rotation 120", phone.Do("tap btnRemaining", "show"));
            Assert.Contains("canvas infoProgress 245x300 rotation 0", phone.Do("tap btnPercentage", "show"));
        }

        [Fact]
        public void SignAttendanceWithTheRegistrationCode()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Scanning the lesson QR of event 2 does not sign yet: the app waits for a second
            // code, shown as "Quasi fatto...".
            phone.Do($"save progressBar {dir}/before.png", "tap addButton", "scan " + Phone.Qr("{\"event_id\":2,\"event_code\":\"SCR-1210\"}"));
            Assert.Contains("label lblMessage Quasi fatto...", phone.Show());
            // RegistrationCode gives the code the server expects; scanning it as a QR completes
            // the signature.
            Assert.Contains("ALERT: OTTIMO!: Firma registrata con successo", phone.Do("scan " + Phone.Qr(server.RegistrationCode())));
            phone.Do("answer OK", $"save progressBar {dir}/after.png");
            // More primary pixels after signing means the ring's filled arc has grown.
            Assert.True(primaryPixels($"{dir}/after.png") > primaryPixels($"{dir}/before.png"));
            Assert.Contains("- Il dialogo", phone.Do("tap btnEnrollments", "tap CourseList 0", "show"));
        }

        [Fact]
        public void OtherCodesAlreadySignedAndCancel()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            // A meal code scanned in the lesson scanner is ignored, and the scanner stays open and
            // scanning.
            string screen = phone.Do("tap addButton", "scan " + Phone.Qr("{\"meal_code\":\"PRANZO\"}"), "show");
            Assert.Contains("camera scanner scanning", screen);
            Assert.Contains("Scannerizza il QR della lezione", screen);
            // Event 1 is already signed, so scanning it gives this message instead of asking for a
            // registration code.
            Assert.Contains("Sei già registrato a questa lezione", phone.Do("scan " + Phone.Qr("{\"event_id\":1,\"event_code\":\"SCR-0510\"}")));
            // Reopened in the same run, the scanner reads again.
            Assert.Contains("Quasi fatto...", phone.Do("answer OK", "tap addButton", "scan " + Phone.Qr("{\"event_id\":2,\"event_code\":\"SCR-1210\"}"), "show"));
            Assert.Contains("== Home", phone.Do("tap CancelButton", "show"));
        }

        [Fact]
        public void LevelAboveOneIsSignedAtOnce()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            // For this user with a level above one, a QR carrying a session_id is signed at the
            // first scan, and the server's output never mentions a registration code.
            phone.LogIn("lbianchi", "eventi");
            Assert.Contains("Firma registrata con successo", phone.Do("tap addButton", "scan " + Phone.Qr("{\"event_id\":4,\"event_code\":\"FOT-0810\",\"session_id\":1}")));
            Assert.DoesNotContain("registration code", server.Output);
        }

        [Fact]
        public void NoRegistrationCodeWithinTenSeconds()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            phone.Do("tap addButton", "scan " + Phone.Qr("{\"event_id\":2,\"event_code\":\"SCR-1210\"}"));
            // Waiting 11 s after the lesson QR without scanning a registration code goes past the
            // ten-second limit.
            Assert.Contains("Firma non avvenuta correttamente", phone.Do("wait 11"));
        }

        [Fact]
        public void MealCheckIn()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string meal = Phone.Qr("{\"meal_code\":\"PRANZO-13-12\"}");
            // The meal scanner ignores a lesson QR and keeps scanning.
            string screen = phone.Do("tap btnMeals", "scan " + Phone.Qr("{\"event_id\":2}"), "show");
            Assert.Contains("Scannerizza il QR del pasto", screen);
            Assert.Contains("camera scanner scanning", screen);
            Assert.Contains("Firma registrata con successo", phone.Do("scan " + meal));
            // The server takes a meal code once: the second scan keeps scanning.
            screen = phone.Do("answer OK", "tap btnMeals", "scan " + meal, "show");
            Assert.Contains("camera scanner scanning", screen);
            Assert.DoesNotContain("ALERT", screen);
        }
    }

    public class CourseAndUserJobTests
    {
        [Fact]
        public void EnrolInAnOpenCourse()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string list = phone.Do("tap btnEnrollments", "show");
            Assert.Contains("row 0: label Scrittura creativa | label Questo corso è durato 10h 0m | canvas canvasView 280x30 rotation 0 painted", list);
            Assert.Contains("row 1: label Teatro", list);
            // btnBackEnroll switches the list to the open courses, where Cucina siciliana is row
            // 0.
            Assert.Contains("row 0: label Cucina siciliana", phone.Do("tap btnBackEnroll", "show"));
            Assert.Contains("Vuoi iscriverti a Cucina siciliana?", phone.Do("tap CourseList 0"));
            list = phone.Do("answer OK", "show");
            Assert.Contains("button btnBackEnroll \"fas-plus\"", list);
            Assert.Contains("row 0: label Cucina siciliana", list);
            // The new course takes row 0 of the enrolled list, which pushes Teatro from row 1 to
            // row 2.
            Assert.Contains("row 2: label Teatro", list);
        }

        [Fact]
        public void RefusedEnrolment()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            phone.Do("tap btnEnrollments", "tap btnBackEnroll");
            // Enrolled elsewhere meanwhile, so the server refuses it.
            var request = new HttpRequestMessage(HttpMethod.Post, server.EndPoint)
            {
                Content = new StringContent("{\"query\":\"mutation { enroll }\",\"variables\":{\"course_id\":4}}")
            };
            request.Headers.Add("Authorization", "Bearer " + (string)JObject.Parse(phone.SecureStorage)["token"]);
            new HttpClient().Send(request);
            Assert.Contains("ALERT: Errore: Impossibile iscriversi a Cucina siciliana", phone.Do("tap CourseList 0", "answer OK"));
        }

        [Fact]
        public void CourseEventsAndUnenrol()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string course = phone.Do("tap btnEnrollments", "tap CourseList 0", "show");
            Assert.Contains("== CoursePage \"Scrittura creativa\"", course);
            Assert.Matches(@"row 0: \S+ - Il racconto breve", course);
            // "unroll" is the name of the control on CoursePage that starts the unenrolment.
            Assert.Contains("Vuoi annullare l'iscrizione da Scrittura creativa?", phone.Do("tap unroll"));
            string list = phone.Do("answer OK", "show");
            // After unenrolling, one enrolled course is left, and the dropped course shows up
            // again among the open courses.
            Assert.Contains("list CourseList 1 rows", list);
            Assert.Contains("label Scrittura creativa", phone.Do("tap btnBackEnroll", "show"));
        }

        [Fact]
        public void EditNicknameAndSave()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string info = phone.Do("tap btnUser", "tap listView 0", "show");
            Assert.Contains("== UserInfo \"INFO UTENTE\"", info);
            Assert.Contains("list listView 8 rows", info);
            Assert.Contains("row 7: Nickname | Super Mario", info);
            Assert.Contains("label Modifica Nickname", phone.Do("tap listView 7", "show"));
            // Controls without names are addressed by index: typing the current nickname into
            // control 2 and tapping control 3 leaves Save disabled.
            Assert.Contains("btnSave \"Salva\" (disabled)", phone.Do("type 2 Super Mario", "tap 3", "show"));
            info = phone.Do("tap listView 7", "type 2 Mario88", "tap 3", "show");
            // A new nickname is shown in row 7 and enables Save.
            Assert.Contains("row 7: Nickname | Mario88", info);
            Assert.DoesNotContain("(disabled)", info);
            Assert.Contains("ALERT: Fatto!", phone.Do("tap btnSave"));
            Assert.Contains("Ecco come stai andando, Mario88", phone.Do("answer OK", "show"));
            // The nickname is saved on the server, so a new phone resuming the same storage greets
            // the user by the new name.
            using var again = Phone.Start(server, phone.Storage);
            Assert.Contains("Ecco come stai andando, Mario88", again.Show());
        }

        [Fact]
        public void Logout()
        {
            using var server = new MaiaServer(MaiaServer.FreePort());
            using var phone = Phone.Start(server);
            phone.LogIn();
            string screen = phone.Do("tap btnUser", "tap btnLogout", "show");
            Assert.Contains("== LoginPage", screen);
            Assert.Contains("= 2026/2027", screen);
            Assert.Equal("{}", phone.SecureStorage);
        }
    }
}
