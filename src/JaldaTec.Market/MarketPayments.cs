using System;

namespace JaldaTec.Market
{
    /// <summary>JSON answer of <c>/api/create-payment</c>: one order and how to pay it.</summary>
    public sealed class PaymentInfo
    {
        /// <summary>
        /// Kept as a long end to end.
        /// </summary>
        public long OrderCode { get; set; }
        public string? CheckoutUrl { get; set; }
        /// <summary>
        /// Whole units in an int, like the prices on MarketItem.
        /// </summary>
        public int Amount { get; set; }
        /// <summary>QR payload text.</summary>
        public string? QrCode { get; set; }
        /// <summary>
        /// DateTimeOffset carries its own offset, unlike the DateTime fields that go through AsUtc.
        /// </summary>
        public DateTimeOffset? ExpiresAt { get; set; }
        public string? TransferContent { get; set; }
        public string? BankName { get; set; }
        public string? AccountNumber { get; set; }
        public string? AccountName { get; set; }

        /// <summary>Bank name, account number and account name are all given.</summary>
        public bool HasBankDetails => !string.IsNullOrWhiteSpace(BankName)
                                      && !string.IsNullOrWhiteSpace(AccountNumber)
                                      && !string.IsNullOrWhiteSpace(AccountName);
    }

    /// <summary>JSON answer of <c>/api/promo/check</c> (also built locally on failure).</summary>
    public sealed class PromoCheck
    {
        public bool Valid { get; set; }
        public int FinalAmount { get; set; }
        public string? Message { get; set; }
        /// <summary>The code as the server spells it.</summary>
        public string Code { get; set; } = "";
    }

    /// <summary>JSON answer of <c>/api/order-status/{code}</c>.</summary>
    public sealed class OrderStatus
    {
        public bool Paid { get; set; }
        public bool Expired { get; set; }
    }

    /// <summary>JSON answer of <c>/api/activate</c>.</summary>
    public sealed class LicenseActivationResult
    {
        public bool Valid { get; set; }
        public string? Message { get; set; }
    }
}
