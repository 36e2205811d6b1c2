/*
 * Handles a two-step QR sign-in for an event. The first scan carries JSON with an event id, an
 * event code and an optional session id. The event is fetched, and a registration code is
 * requested for it. Users above level 1 are signed at once. Others must scan a second code holding
 * the registration code, which signs their presence. Scanning is paused on each result and resumed
 * when a step fails or waits for the next scan.
 */
using ZXing;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GraphQL.Client.Http;

namespace SyraVan
{
    class EventQRScanner : QRScannerPage
    {
        private Event currentEvent;

        /// <summary>
        /// -1 means the first QR carried no usable session id.
        /// </summary>
        private int currentSessionId = -1;

        protected override async void Scanner_OnScanResult(Result result)
        {
            // Pausing analysis keeps further results from arriving while the awaited calls run.
            scanner.IsAnalyzing = false;
            if (step1)
            {
                if (!await parseEvent(result.Text)) 
                {
                    scanner.IsAnalyzing = true;
                    return;
                }
                if (await Variables.Me.alreadySigned(currentEvent)) 
                {
                    tellAlreadySigned();
                    return;
                }
                await MAIAInterface.DataExecution(MAIAInterface.requireRegistrationCode(currentEvent.Id, currentEvent.EventCode, currentSessionId),
                    (e) => 
                    {
                        if (e)
                        {
                            if (Variables.Me.Level > 1)
                                successQRSign();
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    successFirstQR();
                                });
                                // Clearing step1 sends the next scan to the registration-code
                                // branch below.
                                step1 = false;
                                scanner.IsAnalyzing = true;
                                RetryTimer.Start();
                            }
                        }

                    }, () => { scanner.IsAnalyzing = true; });
            }
            else
            {
                string registrationCode = parseRegCode(result.Text);

                if (registrationCode == null)
                {
                    scanner.IsAnalyzing = true;
                    return;
                }

                await MAIAInterface.DataExecution(MAIAInterface.signPresence(currentEvent.Id, registrationCode),
                    (e) =>
                    {
                        if (e)
                        {
                            successQRSign();
                        }
                        else
                        {
                            scanner.IsAnalyzing = true;
                        }
                    }, () => { scanner.IsAnalyzing = true; });
            }  
        }

        protected override void successQRSign() 
        {
            // Records the event in the user's presences before the base success handling runs.
            Variables.Me.Presences.Add(currentEvent);
            base.successQRSign();
        }

        private async Task<bool> parseEvent(string QREvent)
        {
            try
            {
                JObject data = JObject.Parse(QREvent);
                // Takes the first event returned for event_id. Bad JSON, a missing key or an empty
                // result throws, and the method then returns false.
                currentEvent = (await MAIAInterface.getEvents((int)data.GetValue("event_id"))).Value[0];
                currentEvent.EventCode = (string)data.GetValue("event_code");
                try
                {
                    // A missing or non-integer session_id falls back to -1 instead of failing the
                    // whole scan.
                    currentSessionId = (int)data.GetValue("session_id");
                }
                catch
                {
                    currentSessionId = -1;
                }
                return true;

            }
            catch
            {
                return false;
            }
        }
    }
}
