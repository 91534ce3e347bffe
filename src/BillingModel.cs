/*
 * Reads license state from the phone marketplace and supplies order identifiers and purchase
 * timestamps for billing.
 */
using System;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Phone.Marketplace;

namespace CardsWithMe
{
    public static class BillingModel
    {
        private static LicenseInformation _licenseInfo = new LicenseInformation();

        public static bool IsPurchased
        {
            // Any license that is not a trial counts as purchased.
            get { return !_licenseInfo.IsTrial(); }
        }

        public static string OrderId
        {
            get
            {
                var now = DateTime.Now;
                var random = new Random();
                // Produces year-month-day-number with no zero padding, and a random suffix from 0
                // to 998.
                return String.Format("{0}-{1}-{2}-{3}", now.Year, now.Month, now.Day, random.Next(999));
            }
        }

        public static long PurchaseTime
        {
            get { return Helper.CurrentTimeMills; }
        }
    }
}
