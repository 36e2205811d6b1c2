/*
 * Abstract Xamarin.Forms page that runs a ZXing camera view limited to QR codes and leaves
 * handling of each decoded result to subclasses through Scanner_OnScanResult. Subclasses can read
 * a registration code from the scanned JSON with parseRegCode, show progress with successFirstQR,
 * and finish with successQRSign, tellAlreadySigned or failQRSign. Each of those finishers stops
 * scanning, shows an alert on the main thread and then pops the modal page. RetryTimer, once
 * started, ends the attempt through failQRSign after 10 seconds, and Reinitialize returns the page
 * to its initial scanning prompt.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace SyraVan {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public abstract partial class QRScannerPage : ContentPage {

        protected ZXingScannerView scanner = new ZXingScannerView {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
        };
        MobileBarcodeScanningOptions default_options = new MobileBarcodeScanningOptions ();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so UI work reached from it
        /// must go through Device.BeginInvokeOnMainThread.
        /// </summary>
        protected System.Timers.Timer RetryTimer = new System.Timers.Timer ();
        protected bool step1 = true;
        protected string defaultString = "Scannerizza il QR della lezione";

        protected abstract void Scanner_OnScanResult (ZXing.Result result);

        /// <summary>
        /// Sets lblMessage directly, so call it on the main thread; it stops a pending timeout but
        /// does not restart the timer.
        /// </summary>
        public void Reinitialize () {
            RetryTimer.Stop ();
            step1 = true;
            scanner.IsScanning = true;
            lblMessage.Text = defaultString;
        }
        public QRScannerPage () {
            InitializeComponent ();
            RetryTimer.Interval = 10000;
            RetryTimer.Elapsed += RetryTimer_Elapsed;
            scanner.OnScanResult += Scanner_OnScanResult;
            default_options.AutoRotate = false;
            default_options.PossibleFormats = new List<ZXing.BarcodeFormat>
            {
                ZXing.BarcodeFormat.QR_CODE
            };
            default_options.TryHarder = true; // more CPU cycles
            scanner.Options = default_options;

            // The view covers rows 0 to 2 of column 0; inserting it at index 0 makes it the first
            // child, so the page's other elements draw over the camera.
            Grid.SetColumn (scanner, 0);
            Grid.SetColumnSpan (scanner, 1);
            Grid.SetRow (scanner, 0);
            Grid.SetRowSpan (scanner, 3);

            Container.Children.Insert (0, scanner);

            scanner.IsScanning = true;
        }

        /// <summary>
        /// Stopping here matters because AutoReset defaults to true, and without it a failure alert
        /// would repeat every 10 seconds.
        /// </summary>
        private void RetryTimer_Elapsed (object sender, ElapsedEventArgs e) // Elapsed event Hamdler
        {
            scanner.IsScanning = false;
            RetryTimer.Stop ();
            failQRSign ();
        }

        /// <summary>
        /// Returns null for malformed or non-object JSON, a missing "registration_code" key, or a
        /// value that cannot be cast to string.
        /// </summary>
        protected string parseRegCode (string result) {
            try {
                JObject resultObj = JObject.Parse (result);
                return (string) resultObj.GetValue ("registration_code");
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Changes only the prompt; scanning and the timer keep running.
        /// </summary>
        protected void successFirstQR () {
            Device.BeginInvokeOnMainThread (() => {
                lblMessage.Text = "Quasi fatto...";
            });
        }
        protected virtual void successQRSign () {
            RetryTimer.Stop ();
            scanner.IsScanning = false;
            Device.BeginInvokeOnMainThread (async () => {
                await DisplayAlert ("OTTIMO!", "Firma registrata con successo", "OK");
                await Navigation.PopModalAsync ();
            });

        }
        protected void failQRSign () {
            scanner.IsScanning = false;
            Device.BeginInvokeOnMainThread (async () => {
                await DisplayAlert ("ERRORE!", "Firma non avvenuta correttamente, riprovare", "OK");
                await Navigation.PopModalAsync ();
            });

        }
        protected virtual void tellAlreadySigned () {
            RetryTimer.Stop ();
            scanner.IsScanning = false;
            Device.BeginInvokeOnMainThread (async () => {
                await DisplayAlert ("Attenzione!", "Sei già registrato a questa lezione", "OK");
                await Navigation.PopModalAsync ();
            });

        }

        /// <summary>
        /// Releases the camera and cancels the timeout whenever the page leaves, including after
        /// each alert-then-pop path.
        /// </summary>
        protected override void OnDisappearing () {
            RetryTimer.Stop ();
            scanner.IsScanning = false;
            base.OnDisappearing ();
        }

        /// <summary>
        /// PopModalAsync is not awaited, so the handler returns before the page is gone.
        /// </summary>
        private void CancelButton_Clicked (object sender, EventArgs e) {
            RetryTimer.Stop ();
            scanner.IsScanning = false;
            Navigation.PopModalAsync ();
        }
    }
}
