/*
 * Turns a scanned QR text into a meal sign-in: the JSON's meal_code field is sent with signMeal,
 * and analysis stays paused while the request runs. It resumes on any failure and calls the base
 * page's successQRSign on success.
 */
using Newtonsoft.Json.Linq;
using ZXing;

namespace SyraVan
{
    class MealQRScanner : QRScannerPage
    {
        public MealQRScanner()
        {
            defaultString = "Scannerizza il QR del pasto";
            Reinitialize();
        }

        protected override async void Scanner_OnScanResult(Result result)
        {
            // Paused first so that frames arriving during the await cannot start a second sign-in.
            scanner.IsAnalyzing = false;
            string mealCode;
            try
            {
                // Text that is not JSON throws and ends as null; JSON without meal_code also gives
                // null.
                mealCode = (string)JObject.Parse(result.Text).GetValue("meal_code");
            }
            catch
            {
                mealCode = null;
            }

            // A text that is not a meal code, or a code the server refuses, keeps scanning.
            if (mealCode == null)
            {
                scanner.IsAnalyzing = true;
                return;
            }

            await MAIAInterface.DataExecution(MAIAInterface.signMeal(mealCode),
                (e) =>
                {
                    if (e)
                        successQRSign();
                    else
                        scanner.IsAnalyzing = true;
                }, () => { scanner.IsAnalyzing = true; });
        }
    }
}
