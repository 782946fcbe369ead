// Stand-in for the Windows app-store API (Windows.Services.Store), which is not available off
// Windows. It holds only what CryptoFactory calls and answers as a store would for an unpaid
// copy: the licence is an active trial, no product is returned and a purchase is not made.
// The other Windows namespaces are declared empty so that their using lines compile.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Services.Store
{
    public sealed class StoreContext : pcdMagic.IInitializeWithWindow
    {
        private StoreContext() { }

        public static StoreContext GetDefault()
        {
            return new StoreContext();
        }

        /// <summary>
        /// Nothing in this stub raises the event.
        /// </summary>
        public event Windows.Foundation.TypedEventHandler<StoreContext, object> OfflineLicensesChanged;

        /// <summary>
        /// The window handle is ignored here; the real store uses it to own its dialogs.
        /// </summary>
        public void Initialize(IntPtr hwnd) { }

        public Task<StoreProductResult> GetStoreProductForCurrentAppAsync()
        {
            return Task.FromResult(new StoreProductResult(null, new InvalidOperationException("No app store is available.")));
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            // The expiry is simply the moment of the call.
            return Task.FromResult(new StoreAppLicense(true, true, DateTimeOffset.UtcNow));
        }

        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            // storeId is ignored here, whereas the store looks up the product it names.
            return Task.FromResult(new StorePurchaseResult(StorePurchaseStatus.NotPurchased, new InvalidOperationException("No app store is available.")));
        }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(bool isActive, bool isTrial, DateTimeOffset expirationDate)
        {
            IsActive = isActive;
            IsTrial = isTrial;
            ExpirationDate = expirationDate;
        }

        public bool IsActive { get; }
        public bool IsTrial { get; }
        public DateTimeOffset ExpirationDate { get; }
    }

    public sealed class StoreProductResult
    {
        internal StoreProductResult(StoreProduct product, Exception extendedError)
        {
            Product = product;
            ExtendedError = extendedError;
        }

        public StoreProduct Product { get; }
        public Exception ExtendedError { get; }
    }

    public sealed class StoreProduct
    {
        public StorePrice Price { get; }
    }

    public sealed class StorePrice
    {
        public string FormattedBasePrice { get; }
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status, Exception extendedError)
        {
            Status = status;
            ExtendedError = extendedError;
        }

        public StorePurchaseStatus Status { get; }
        public Exception ExtendedError { get; }
    }

    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError
    }
}

namespace Windows.UI.Core { }
namespace Windows.Data.Xml.Dom { }
namespace Windows.UI.Notifications { }
namespace Windows.Foundation.Collections { }
namespace Windows.ApplicationModel { }
namespace Windows.Storage { }
namespace Windows.Storage.Streams { }
namespace Windows.Graphics.Imaging { }
namespace Windows.Security.Cryptography { }
namespace Windows.Security.Cryptography.Core { }
