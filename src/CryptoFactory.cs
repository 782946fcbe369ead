using Windows.Services.Store;
using Windows.UI.Core;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace pcdMagic
{
    // see https://docs.microsoft.com/en-us/archive/msdn-magazine/2005/august/singleton-object-creation-in-c

    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/uwp/monetize/make-app-trial-aware
    /// This code sample demonstrates the recommended approach to creating a trial dialog box experience
    /// for your trial-enabled application. The following code shows how to:
    /// - Examine the trial state of an application
    /// - Obtain information for a trial expiration prompt
    /// - React to changes in the trial state
    /// </summary>
    /// https://github.com/microsoft/Windows-appsample-simple-app-licenses/blob/master/cs/ScenarioOne_BasicTrial.xamlh/cs/ScenarioOne_BasicTrial.xaml.cs
    public sealed class CryptoFactory
    {
        /// <summary>
        /// Created once by the static initializer. Every caller shares this instance, its RSA
        /// engine and the static store context.
        /// </summary>
        private static readonly CryptoFactory instance = new CryptoFactory();

        // Define BCL objects used in example.
        private RSACryptoServiceProvider rsaEngine = null;
        private StoreAppLicense appLicense;
        private static string base64PublicKey_r = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPnVKT3A2ZWhkQnRESTZ0aEhVN25waVlOdXlWRWppT0xIVjdsZTg0NjBMUkRpRVJqUmRLRll1c3ZlQWgvMDc0aWI8L01vZHVsdXM+PEV4cG9uZW50PkFRQUI8L0V4cG9uZW50PjwvUlNBS2V5VmFsdWU+"; // original

        private enum RSAEnum
        {
            /// <summary>
            /// Key size in bits passed to the RSA provider before the embedded key is loaded.
            /// </summary>
            RSALength = 384
        };

        // encrpyt and decrypt methods
        private RSAParameters ExportParameters(bool includePrivateParameters)
        {
            return rsaEngine.ExportParameters(includePrivateParameters);

        }

        private void InitCrypto()
        {
            InitCrypto((int)CryptoFactory.RSAEnum.RSALength);
        }

        /// <summary>
        /// Builds the engine once and keeps it for later calls. The size only shapes the provider's
        /// initial key, which FromXmlString then replaces with the key held in base64PublicKey_r.
        /// </summary>
        private void InitCrypto(int bits)
        {
            if (rsaEngine == null)
            {
                rsaEngine = new RSACryptoServiceProvider(bits);
                // The constant is base64 of ASCII XML in the form FromXmlString reads.
                string xmlPubKey = new ASCIIEncoding().GetString(Convert.FromBase64String(CryptoFactory.base64PublicKey_r));
                rsaEngine.FromXmlString(xmlPubKey);
            }
        }

        /// <summary>
        /// Text is taken as ASCII. Passing false selects PKCS#1 v1.5 padding rather than OAEP.
        /// </summary>
        private byte[] Encrypt(string txt)
        {
            byte[] hash = new ASCIIEncoding().GetBytes(txt);
            return rsaEngine.Encrypt(hash, false);
        }

        private byte[] Decrypt(byte[] txt)
        {
            return rsaEngine.Decrypt(txt, false);
        }

        /// <summary>
        /// Whitespace around the stored code is dropped before checking.
        /// </summary>
        public bool isValidLicence()
        {
            return isValidLicence(Properties.Settings.Default.licenseCode.Trim());
        }

        /// <summary>
        /// A code is a base64 signature followed by fixedLicenseKey.Length plain characters that
        /// were signed. For a 20-character code, the last 4 characters are the signed data and the
        /// first 16 are decoded as the signature. Null or anything shorter than 7 characters fails
        /// without parsing.
        /// </summary>
        public bool isValidLicence(string licenseCode)
        {
            bool retVal = false;
            string fixedLicenseKey = "xxxx";

            InitCrypto();

            if (null == licenseCode || licenseCode.Length < fixedLicenseKey.Length + 3)
            {
                retVal = false;
            }
            else
            {
                // Bad base64, a signature of the wrong size, or any other failure counts as an
                // invalid code instead of throwing.
                try
                {
                    byte[] data = new ASCIIEncoding().GetBytes(licenseCode.Substring(licenseCode.Length - fixedLicenseKey.Length));
                    byte[] signature = Convert.FromBase64String(licenseCode.Substring(0, licenseCode.Length - fixedLicenseKey.Length));
                    retVal = rsaEngine.VerifyData(data, new SHA1CryptoServiceProvider(), signature);
                }
                catch
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        // Private constructor for the singleton.
        private CryptoFactory() { }

        // provide an interface into this factory.
        public static CryptoFactory Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it or catch its failures. Results only go to
        /// the console.
        /// </summary>
        public async void GetAppInfo()
        {
            setupStore();

            // Get the app store product details.
            StoreProductResult queryResult = await CryptoFactory.context.GetStoreProductForCurrentAppAsync();

            // Check if the product was returned.
            if (queryResult.Product == null)
            {
                System.Console.WriteLine("Something went wrong, and the product was not returned.");

                // If elementError is not null, there was a problem that should be reported.
                if (queryResult.ExtendedError != null)
                {
                    System.Console.WriteLine($"\nExtendedError: {queryResult.ExtendedError.Message}");
                }
            }
            else
            {
                // Display the price.
                System.Console.WriteLine($"The price of this app is: {queryResult.Product.Price.FormattedBasePrice}");
            }
        }


        private static StoreContext context = null;

        /// <summary>
        /// Creates the shared context on first use but binds it to the window on every call. It
        /// must run before each store request.
        /// </summary>
        private void setupStore()
        {
            if (context == null)
            {
                context = StoreContext.GetDefault();
            }

            // Needed for initialising from desktop not store App
            var hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            ((IInitializeWithWindow)(object)context).Initialize(hwnd);
        }



        /// <summary>
        /// A licence that is already loaded skips both the fetch and the subscription, so the
        /// change handler is not added twice.
        /// </summary>
        async private void InitializeLicense()
        {
            setupStore();

            if (appLicense == null)
            {
                appLicense = await CryptoFactory.context.GetAppLicenseAsync();

                // Register handler for license changes.
                // In this example app, this changes the app between trial and full modes.
                CryptoFactory.context.OfflineLicensesChanged += context_OfflineLicensesChanged;

                // Use the license info.
                processLicense();
            }
        }

        /// <summary>
        /// Runs whenever the offline licence changes. It refetches the licence and applies it
        /// again.
        /// </summary>
        async void context_OfflineLicensesChanged(StoreContext sender, object args)
        {
            // Get the new license.
            appLicense = await CryptoFactory.context.GetAppLicenseAsync();

            // Use the new license info.
            processLicense();
        }

        /// <summary>
        /// An absent or inactive licence leaves the saved settings untouched. A trial stores the
        /// store's expiry and is marked not good. A full licence is marked good, with a recheck one
        /// week ahead: processed at 09:00 UTC on a Monday, it rechecks at 09:00 UTC the next
        /// Monday.
        /// </summary>
        void processLicense()
        {
            // Access the AppLicenseInfo for license information.
            if (null != appLicense)
            {
                if (appLicense.IsActive)
                {
                    if (appLicense.IsTrial)
                    {
                        System.Console.WriteLine($"This is the trial version. Expiration date: {appLicense.ExpirationDate}");
                        Properties.Settings.Default.expiryDate = appLicense.ExpirationDate.UtcDateTime;
                        Properties.Settings.Default.goodLicense = false;
                    }
                    else
                    {
                        Properties.Settings.Default.expiryDate = DateTime.UtcNow + new TimeSpan(7, 0, 0, 0); // next verification date  
                        Properties.Settings.Default.goodLicense = true;
                    }
                }
            }
        }

        //
        // Here is an example of buying an add-on during app execution.
        // Specifically, this code takes an existing product ID and purchases
        // it. This snippet does not download the product.
        //
        // 
        /// <param name="storeId" type="String">The product ID for the add-on to purchase.</param>
        public async Task<string> PurchaseAddOn(string storeId)
        {
            string outputText = "Unknown error.";

            setupStore();

            StorePurchaseResult result = await CryptoFactory.context.RequestPurchaseAsync(storeId);

            // Capture the error message for the purchase operation, if any.
            string extError = string.Empty;
            // Error detail is appended only to the failure messages below.
            if (result.ExtendedError != null)
            {
                extError = " ExtendedError: " + result.ExtendedError.Message;
            }

            switch (result.Status)
            {
                case StorePurchaseStatus.AlreadyPurchased:
                    // The user has already bought this product.
                    outputText = "The user has already purchased the product.";
                    break;
                case StorePurchaseStatus.Succeeded:
                    // The purchase was successful.
                    outputText = "The purchase was successful.";
                    break;
                case StorePurchaseStatus.NotPurchased:
                    // The purchase did not complete. The user may have
                    // cancelled the purchase.
                    outputText = "The purchase did not complete. The the purchase may have been cancelled." + extError;
                    break;
                case StorePurchaseStatus.NetworkError:
                    // The purchase was unsuccessful due to a network error.
                    outputText = "The purchase was unsuccessful due to a network error. " + extError;
                    break;
                case StorePurchaseStatus.ServerError:
                    // The purchase was unsuccessful due to a server error.
                    outputText = "The purchase was unsuccessful due to a server error. " + extError;
                    break;
                default:
                    // The purchase was unsuccessful due to an unknown error.
                    outputText = "The purchase was unsuccessful due to an unknown error. " + extError;
                    break;
            }

            return outputText;
        }
    }
}
