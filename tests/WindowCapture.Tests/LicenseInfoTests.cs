/*
 * Checks LicenseInfo.StatusLine and QuotaLeft over tables of key, last-sync time, plan title and
 * quota figures; Make builds each instance.
 */
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    public class LicenseInfoTests
    {
        static LicenseInfo Make(string key, string sync, string title, int used, int limit)
        {
            return new LicenseInfo { Key = key, LastSyncUtc = sync, PlanTitle = title, QuotaUsed = used, QuotaLimit = limit };
        }

        /// <summary>
        /// An empty key wins over everything else, then an empty sync time. An empty title shows
        /// "Подписка". A limit of 0 hides quota text. Used ≥ limit means exhausted. The remainder
        /// shows at 10 left (30 of 40) but not at 11 (29 of 40).
        /// </summary>
        [Theory]
        [InlineData("", "2024-01-01T00:00:00Z", "Про", 0, 40, "Подписка не подключена")]
        [InlineData("k", "", "Про", 0, 40, "Подписка не проверена")]
        [InlineData("k", "2024-01-01T00:00:00Z", "", 0, 0, "Подписка")]
        [InlineData("k", "2024-01-01T00:00:00Z", "Про", 50, 0, "Про")]
        [InlineData("k", "2024-01-01T00:00:00Z", "Про", 40, 40, "Про · лимит исчерпан")]
        [InlineData("k", "2024-01-01T00:00:00Z", "Про", 42, 40, "Про · лимит исчерпан")]
        [InlineData("k", "2024-01-01T00:00:00Z", "Про", 29, 40, "Про")]
        [InlineData("k", "2024-01-01T00:00:00Z", "Про", 30, 40, "Про · осталось 10 рис.")]
        public void StatusLine(string key, string sync, string title, int used, int limit, string expected)
        {
            Assert.Equal(expected, Make(key, sync, title, used, limit).StatusLine());
        }

        /// <summary>
        /// A limit of 0 or below gives -1. Otherwise the result is limit minus used, floored at 0,
        /// so 12 of 40 gives 28 and 42 of 40 gives 0.
        /// </summary>
        [Theory]
        [InlineData(5, 0, -1)]
        [InlineData(5, -3, -1)]
        [InlineData(12, 40, 28)]
        [InlineData(42, 40, 0)]
        public void QuotaLeft(int used, int limit, int expected)
        {
            Assert.Equal(expected, Make("k", "", "", used, limit).QuotaLeft);
        }
    }
}
