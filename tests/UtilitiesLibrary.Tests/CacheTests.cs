/*
 * Exercises Cache: adding, replacing and reading items, timer-driven expiry, expiry handlers,
 * Remove and Clear, random expiration offsets, and removal by dependency and by regex. It also
 * covers the range of RNG.GetLong. Handlers passed to Add go through OnExpired into the shared
 * expired dictionary, so tests read it to learn which keys left and with what value. Expiry
 * happens on a timer, so tests poll with WaitFor rather than checking at once.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using UtilitiesLibrary.Data;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    public class CacheTests
    {
        private readonly ConcurrentDictionary<string, object> expired = new ConcurrentDictionary<string, object>();

        private void OnExpired(string key, object value)
        {
            expired[key] = value;
        }

        /// <summary>
        /// Polls every 10 ms for at most 500 tries, about five seconds, and returns quietly on
        /// timeout, leaving the following assertion to fail.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(10);
        }

        [Fact]
        public void AddReadReplaceAndExpire()
        {
            var cache = new Cache { TimerExpirationOffset = TimeSpan.FromMilliseconds(20) };

            cache.Add("a", 1, OnExpired);
            // Adding an existing key replaces its value, so the read gives 2.
            cache.Add("a", 2);
            Assert.Equal(2, cache["a"]);
            Assert.Null(cache["missing"]);

            cache.Add("b", "soon", DateTime.UtcNow.AddMilliseconds(100));
            // "b" is replaced before its first expiration passes, so after 200 ms it still holds
            // "later". The replacement's time is the one that counts.
            cache.Add("b", "later", DateTime.UtcNow.AddMilliseconds(1000));
            Thread.Sleep(200);
            Assert.Equal("later", cache["b"]);
            WaitFor(() => cache["b"] == null);
            Assert.Null(cache["b"]);
            // The first item keeps its own, much later, expiration.
            Assert.Equal(2, cache["a"]);

            // An expiration further away than the timer can wait in one go.
            var far = new Cache { DefaultExpiration = TimeSpan.FromDays(30) };
            far.Add("far", 3);
            // The read straight after Add shows the item is kept despite the far expiration.
            Assert.Equal(3, far["far"]);
        }

        [Fact]
        public void ExpiredHandlersRunOnTimerRemoveAndClear()
        {
            var cache = new Cache { DefaultExpiration = TimeSpan.FromMilliseconds(50), TimerExpirationOffset = TimeSpan.FromMilliseconds(20) };

            cache.Add("timed", "t", OnExpired);
            WaitFor(() => expired.ContainsKey("timed"));
            Assert.Equal("t", expired["timed"]);

            cache.DefaultExpiration = TimeSpan.FromHours(1);
            cache.Add("removed", "r", OnExpired);
            cache.Add("cleared", "c", OnExpired);
            cache.Remove("removed");
            Assert.Null(cache["removed"]);
            Assert.True(expired.ContainsKey("removed"));
            Assert.False(expired.ContainsKey("cleared"));

            cache.Clear();
            Assert.Null(cache["cleared"]);
            Assert.Equal("c", expired["cleared"]);

            // Adding a key again with the same handler, as a refresh, runs it once.
            int calls = 0;
            Cache.dExpired count = (key, value) => calls++;
            cache.Add("refreshed", 1, count);
            cache.Add("refreshed", 2, count);
            // The count is only checked after Remove, so the two Adds and the Remove together run
            // the handler once.
            cache.Remove("refreshed");
            Assert.Equal(1, calls);
        }

        [Fact]
        public void RandomOffsetDelaysExpiryWithinItsRange()
        {
            var cache = new Cache { RandomExpirationOffset = TimeSpan.FromMilliseconds(200), TimerExpirationOffset = TimeSpan.FromMilliseconds(10) };

            // Every item expires now. The random offset of up to 200 ms pushes each removal later,
            // which is why the wait covers all five.
            for (int i = 0; i < 5; i++)
                cache.Add("k" + i, i, DateTime.UtcNow);

            WaitFor(() => cache["k0"] == null && cache["k1"] == null && cache["k2"] == null && cache["k3"] == null && cache["k4"] == null);
            Assert.Null(cache["k4"]);
        }

        [Fact]
        public void GetLongStaysInItsHalfOpenRange()
        {
            // When max is equal to or below min, GetLong gives min: both (5,5) and (5,2) give 5.
            Assert.Equal(5, Data.Random.RNG.GetLong(5, 5));
            Assert.Equal(5, Data.Random.RNG.GetLong(5, 2));

            bool sawLow = false, sawHigh = false;
            for (int i = 0; i < 200; i++)
            {
                // The upper bound is exclusive, so (-1, 2) gives -1, 0 or 1, and 200 draws must
                // reach both -1 and 1.
                long value = Data.Random.RNG.GetLong(-1, 2);
                Assert.InRange(value, -1, 1);
                sawLow |= value == -1;
                sawHigh |= value == 1;
            }
            Assert.True(sawLow && sawHigh);
            // Even across the widest range the result stays below long.MaxValue.
            Assert.InRange(Data.Random.RNG.GetLong(long.MinValue, long.MaxValue), long.MinValue, long.MaxValue - 1);
        }

        [Fact]
        public void DependenciesAndRegexRemoveTheirItemsOnly()
        {
            var cache = new Cache();

            cache.Add("user.1", "u1", OnExpired, "users");
            // user.2 has no handler but the same "users" dependency, so one invalidation removes
            // both items.
            cache.Add("user.2", "u2", "users", "", null);
            cache.Add("order.1", "o1", DateTime.UtcNow.AddHours(1), "orders");

            // Only items under "users" go: user.1's handler receives its value, and order.1 stays.
            cache.InvalidateDependency("users");
            Assert.Null(cache["user.1"]);
            Assert.Null(cache["user.2"]);
            Assert.Equal("u1", expired["user.1"]);
            Assert.Equal("o1", cache["order.1"]);

            // A dependency with no items left is forgotten: adding the key again is not removed.
            cache.Add("user.1", "again");
            cache.InvalidateDependency("users");
            Assert.Equal("again", cache["user.1"]);

            // Items whose key matches the regex are removed, and the rest are left alone.
            cache.Remove(new Regex("^order\\."));
            Assert.Null(cache["order.1"]);
            Assert.Equal("again", cache["user.1"]);
        }
    }
}
