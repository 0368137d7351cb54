using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Store key and value
    /// </summary>
    public class Cache
    {
        /// <summary>
        /// Delegate for Expired
        /// </summary>
        /// <param name="key">The key of the expired item.</param>
        /// <param name="value">The value of the expired item.</param>
        public delegate void dExpired(string key, object value);

        /// <summary>
        /// Primary store: key to item. Every item here also has exactly one entry in listSorted.
        /// </summary>
        private Dictionary<string, CacheItem> items;

        /// <summary>
        /// Dependency name to the keys that depend on it; a list is removed once it becomes empty.
        /// </summary>
        private Dictionary<string, List<string>> itemsDependencies;

        /// <summary>
        /// Ordered by GetSortedKey, so the item that expires first is always at index 0.
        /// </summary>
        private SortedList<string, CacheItem> listSorted;

        /// <summary>
        /// Recursion is allowed because the expiry handlers take the write lock, and some callers
        /// reach them while already holding a lock.
        /// </summary>
        private ReaderWriterLockSlim readerWriter;

        /// <summary>
        /// One-shot timer that is rescheduled after every add and every tick; it is never periodic.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Default expiration for all items. The minimum expiration is DateTime.UtcNow.Add(DefaultExpiration).
        /// <remarks>Default = 30 minutes</remarks>
        /// </summary>
        public TimeSpan DefaultExpiration { get; set; }

        /// <summary>
        /// Each item will be will be added with a expiration between DateTime.UtcNow.Add(DefaultExpiration) + RandomExpirationOffset and DateTime.UtcNow.Add(DefaultExpiration)<para />
        /// The use of this property is recommended when all items are added and expired in the same time, to avoid timeouts.
        /// <remarks>Default = TimeSpan.Zero</remarks>
        /// </summary>
        public TimeSpan RandomExpirationOffset { get; set; }

        /// <summary>
        /// Time that the cache wait between remove expired items.
        /// <remarks>Default = 1 second</remarks>
        /// </summary>
        public TimeSpan TimerExpirationOffset { get; set; }

        /// <summary>
        /// Get value of the property if exists, otherwise return null. <para />
        /// The {get} method do not rests time to the item expiration.<para />
        /// To try get the value of a property that not exists in the cache cause the performance improvements to be not effective.
        /// </summary>
        public object this[string key]
        {
            // Reading never changes an item's expiration. A missing key and a stored null value
            // both return null.
            get
            {
                CacheItem item = null;
                readerWriter.EnterReadLock();
                try
                {
                    if (items.ContainsKey(key))
                    {
                        item = items[key];
                    }
                    else
                    {
                        item = null;
                    }
                }
                finally
                {
                    readerWriter.ExitReadLock();
                }
                //
                if (item == null) return null;
                return item.Value;
            }
        }

        /// <summary>
        /// Default execution
        /// </summary>
        public Cache()
        {
            // Recursive policy: AddExpiration and the timer path may re-enter the lock on the same
            // thread.
            readerWriter = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            items = new Dictionary<string, CacheItem>();
            listSorted = new SortedList<string, CacheItem>();
            itemsDependencies = new Dictionary<string, List<string>>();
            DefaultExpiration = TimeSpan.FromMinutes(30);
            RandomExpirationOffset = TimeSpan.Zero;
            TimerExpirationOffset = TimeSpan.FromSeconds(1);
            // Created disarmed; it is first armed by SetTimerToNextExpired on the first Add.
            timer = new Timer(Timer_OnTick, this, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Clear (remove) all items in cache.
        /// </summary>
        public void Clear()
        {
            // The readerWriter is enter in write mode in remove method
            readerWriter.EnterReadLock();
            // Takes a snapshot under the read lock because DoExpired leads to item_Expired, which
            // takes the write lock and changes items.
            List<CacheItem> copyValues;
            try
            {
                copyValues = new List<CacheItem>(items.Values);
            }
            finally
            {
                readerWriter.ExitReadLock();
            }
            foreach (CacheItem item in copyValues)
            {
                // Runs each item's Expired handlers, so user callbacks also fire on Clear, and
                // they run outside the lock.
                item.DoExpired();
            }
        }

        /// <summary>
        /// Adds a key/value pair to the cache with the specified expiration.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="expiration">The expiration date of the element to add.</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value, DateTime expiration)
        {
            AddInternal(key, value, expiration, null, null);
        }

        /// <summary>
        /// Adds a key/value pair to the cache with expiration calculated by DateTime.UtcNow.Add(DefaultExpiration).
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value)
        {
            // The expiration is UTC; callers of the DateTime overloads should pass UTC as well,
            // since the timer compares against DateTime.UtcNow.
            AddInternal(key, value, DateTime.UtcNow.Add(DefaultExpiration), null, null);
        }

        /// <summary>
        /// Adds a key/value pair to the cache with expiration calculated by DateTime.UtcNow.Add(DefaultExpiration) and specified expiration method.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="onExpired">Method to be executed when the item expires.</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value, dExpired onExpired)
        {
            AddInternal(key, value, DateTime.UtcNow.Add(DefaultExpiration), onExpired, null);
        }

        /// <summary>
        /// Adds a key/value pair to the cache with the specified expiration and dependencies.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="expiration">The expiration date of the element to add.</param>
        /// <param name="dependencies">The dependencies of the element to add.</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value, DateTime expiration, params string[] dependencies)
        {
            AddInternal(key, value, expiration, null, dependencies);
        }

        /// <summary>
        /// Adds a key/value pair to the cache with expiration calculated by DateTime.UtcNow.Add(DefaultExpiration) and the specified dependencies
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="dependencies">The dependencies of the element to add.</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value, params string[] dependencies)
        {
            AddInternal(key, value, DateTime.UtcNow.Add(DefaultExpiration), null, dependencies);
        }

        /// <summary>
        /// Adds a key/value pair to the cache with expiration calculated by DateTime.UtcNow.Add(DefaultExpiration), the specified expiration method and the specified dependencies
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="onExpired">Method to be executed when the item expires.</param>
        /// <param name="dependencies">The specified dependencies</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        public void Add(string key, object value, dExpired onExpired, params string[] dependencies)
        {
            AddInternal(key, value, DateTime.UtcNow.Add(DefaultExpiration), onExpired, dependencies);
        }

        /// <summary>
        /// Internal method to Add, to help overwrite logic
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add.</param>
        /// <param name="expiration">The expiration date of the element to add.</param>
        /// <param name="onExpired">Method to be executed when the item expires.</param>
        /// <param name="dependencies">The specified dependencies</param>
        /// <exception cref="System.ArgumentNullException">The key is null.</exception>
        private void AddInternal(string key, object value, DateTime expiration, dExpired onExpired, params string[] dependencies)
        {
            if (RandomExpirationOffset > TimeSpan.Zero)
            {
                // Adds a random delay in [0, RandomExpirationOffset) ticks so that items added
                // together do not all expire on the same tick.
                expiration = expiration.AddTicks(Random.RNG.GetLong(0, RandomExpirationOffset.Ticks));
            }
            CacheItem item = null;
            readerWriter.EnterWriteLock();
            try
            {
                // If the key already exists, the old sorted entry is removed first, because its
                // sort key is built from the old expiration.
                if (items.ContainsKey(key))
                {
                    item = items[key];
                    // Must run before Expiration changes, otherwise GetSortedKey no longer matches
                    // the stored key.
                    listSorted.Remove(item.GetSortedKey());
                    // The links of the dependencies it had are dropped; the new ones are made below.
                    foreach (string dependency in item.Dependencies ?? new string[0])
                        if (itemsDependencies.ContainsKey(dependency) && itemsDependencies[dependency].Remove(key) && itemsDependencies[dependency].Count == 0)
                            itemsDependencies.Remove(dependency);
                }
                else
                {
                    // item_Expired is hooked only once, when the item is created; it removes the
                    // entry when the item expires.
                    item = new CacheItem() { Key = key };
                    item.Expired += item_Expired;
                    items.Add(key, item);
                }
                // AddExpiration hooks the handler only once, so adding the key again with it does
                // not run it twice.
                if (onExpired != null) AddExpiration(key, onExpired);
                item.Expiration = expiration;
                item.Value = value;
                // Replaces the stored dependencies, whose links were dropped above.
                item.Dependencies = dependencies != null ? dependencies.Where(x => !string.IsNullOrEmpty(x)).ToArray() : null;
                // Dependencies processing
                if (dependencies != null && dependencies.Length > 0)
                {
                    foreach (string dependency in dependencies)
                    {
                        if (!string.IsNullOrEmpty(dependency))
                        {
                            List<string> dependencyLinkedItems = null;
                            if (itemsDependencies.ContainsKey(dependency))
                            {
                                dependencyLinkedItems = itemsDependencies[dependency];
                            }
                            else
                            {
                                dependencyLinkedItems = new List<string>();
                                itemsDependencies.Add(dependency, dependencyLinkedItems);
                            }
                            // Prevents the same key from being listed twice under a dependency
                            // when the key is added again.
                            if (!dependencyLinkedItems.Contains(key)) dependencyLinkedItems.Add(key);
                        }
                    }
                }
                // Sort key is hex ticks plus the key, so two items with the same expiration still
                // get unique entries.
                listSorted.Add(item.GetSortedKey(), item);
                // Called while holding the write lock so the timer is scheduled against the list
                // just updated.
                SetTimerToNextExpired();
            }
            finally
            {
                readerWriter.ExitWriteLock();
            }
        }

        /// <summary>
        /// Set timer to the lower expiration time
        /// </summary>
        private void SetTimerToNextExpired()
        {
            if (listSorted.Count > 0)
            {
                TimeSpan timeNext = listSorted.Values[0].Expiration.Subtract(DateTime.UtcNow);
                // The earliest item is already past due, so the timer fires after only the offset
                // instead of a negative delay.
                if (timeNext.TotalSeconds <= 0)
                {
                    timeNext = TimerExpirationOffset;
                }
                else
                {
                    // The offset is added so the tick lands strictly after the expiration, because
                    // Timer_OnTick tests with a strict greater-than.
                    timeNext += TimerExpirationOffset;
                }
                // The timer waits at most int.MaxValue milliseconds (about 24.8 days); a later
                // expiration is reached by the ticks that re-arm it.
                timer.Change((int)Math.Min(timeNext.TotalMilliseconds, int.MaxValue), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Delegate to remove expired items
        /// </summary>
        /// <param name="key">The key of the expired item.</param>
        /// <param name="value">The value of the expired item.</param>
        private void item_Expired(string key, object value)
        {
            readerWriter.EnterWriteLock();
            try
            {
                // Guard against double expiry, for example a Remove call racing with the timer
                // tick.
                if (items.ContainsKey(key))
                {
                    CacheItem item = items[key];
                    items.Remove(key);
                    // The sort key comes from the item's current Expiration, which matches what
                    // AddInternal stored.
                    listSorted.Remove(item.GetSortedKey());
                    //
                    if (item.Dependencies != null)
                    {
                        foreach (string dependency in item.Dependencies)
                        {
                            if (itemsDependencies.ContainsKey(dependency))
                            {
                                List<string> dependencyLinkedItems = itemsDependencies[dependency];
                                dependencyLinkedItems.Remove(key);
                                if (dependencyLinkedItems.Count == 0)
                                {
                                    itemsDependencies.Remove(dependency);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                readerWriter.ExitWriteLock();
            }
        }

        /// <summary>
        /// Invalidates all items with the key equals
        /// </summary>
        /// <param name="dependency">Key to find the items.</param>
        public void InvalidateDependency(string dependency)
        {
            List<CacheItem> linkedToBeRemoved = new List<CacheItem>();
            readerWriter.EnterWriteLock();
            try
            {
                if (itemsDependencies.ContainsKey(dependency))
                {
                    // Only collects the items here; DoExpired changes this list, so calling it
                    // inside the loop would break enumeration.
                    foreach (string key in itemsDependencies[dependency])
                    {
                        if (items.ContainsKey(key))
                        {
                            linkedToBeRemoved.Add(items[key]);
                        }
                    }
                }
            }
            finally
            {
                readerWriter.ExitWriteLock();
            }
            foreach (var item in linkedToBeRemoved)
            {
                // Handlers run outside the lock; each one re-enters the write lock through
                // item_Expired.
                item.DoExpired();
            }
        }

        /// <summary>
        /// Removes the value with the specified key from the cache if exists.
        /// </summary>
        /// <param name="key">The key of the value to remove.</param>
        public void Remove(string key)
        {
            CacheItem item = null;
            readerWriter.EnterWriteLock();
            try
            {
                if (items.ContainsKey(key))
                {
                    item = items[key];
                }
            }
            finally
            {
                readerWriter.ExitWriteLock();
            }
            //
            if (item != null)
            {
                // The item is taken under the lock, then expired outside it, so user callbacks
                // never run while the lock is held.
                item.DoExpired();
            }
        }

        /// <summary>
        /// Remove all items satisfying the query.
        /// </summary>
        public void Remove(Regex query)
        {
            List<CacheItem> remove = new List<CacheItem>();
            readerWriter.EnterWriteLock();
            try
            {
                // Entries are collected rather than removed, because item_Expired changes items
                // and would invalidate this enumeration.
                foreach (var key in items.Keys)
                {
                    if (query.IsMatch(key))
                    {
                        remove.Add(items[key]);
                    }
                }
            }
            finally
            {
                readerWriter.ExitWriteLock();
            }
            foreach (var item in remove)
            {
                item.DoExpired();
            }
        }

        private static void Timer_OnTick(object obj)
        {
            Cache cache = obj as Cache;
            //
            List<CacheItem> expireds = null;
            cache.readerWriter.EnterReadLock();
            try
            {
                // The list is sorted by expiration, so the scan stops at the first item that has
                // not expired yet.
                for (int i = 0; i < cache.listSorted.Count; i++)
                {
                    CacheItem item = cache.listSorted[cache.listSorted.Keys[i]];
                    // Strict comparison; an item expiring exactly now waits until the next tick.
                    if (DateTime.UtcNow > item.Expiration)
                    {
                        if (expireds == null)
                        {
                            expireds = new List<CacheItem>();
                        }
                        expireds.Add(item);
                    }
                    else break;
                }
            }
            finally
            {
                cache.readerWriter.ExitReadLock();
            }
            // Expire
            if (expireds != null && expireds.Count > 0)
            {
                foreach (var item in expireds)
                {
                    // Expired outside the read lock, since item_Expired needs the write lock and a
                    // read-to-write upgrade would throw.
                    item.DoExpired();
                }
            }
            //
            cache.readerWriter.EnterReadLock();
            try
            {
                // Re-arms the timer for whatever is now earliest. When the cache is empty the
                // timer stays disarmed.
                cache.SetTimerToNextExpired();
            }
            finally
            {
                cache.readerWriter.ExitReadLock();
            }
        }

        /// <summary>
        /// Adds a new delegate to Cache.CacheItem.Expired event.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="onExpired">The delegate to execute when the item expires.</param>
        internal void AddExpiration(string key, dExpired onExpired)
        {
            CacheItem item = null;
            readerWriter.EnterReadLock();
            try
            {
                if (items.ContainsKey(key))
                {
                    item = items[key];
                    //
                    Delegate delegates = typeof(CacheItem).GetField("Expired", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(item) as Delegate;
                    if (delegates != null)
                    {
                        foreach (var @delegate in delegates.GetInvocationList())
                        {
                            // Matches on delegate equality (same target and method), so the same
                            // handler is never added twice.
                            if (@delegate.Equals(onExpired))
                            {
                                return;
                            }
                        }
                    }
                    // Add delegate
                    item.Expired += onExpired;
                }
            }
            finally
            {
                readerWriter.ExitReadLock();
            }
        }

        /// <summary>
        /// Internal object to store the value, key and expiration
        /// </summary>
        private class CacheItem
        {
            public string Key { get; set; }

            public object Value { get; set; }

            public DateTime Expiration { get; set; }

            public event dExpired Expired;

            public string[] Dependencies { get; set; }

            public CacheItem()
            {
                Expiration = DateTime.MinValue;
            }

            public void DoExpired()
            {
                // Handlers receive the key and value as they are at the moment of expiry.
                Expired?.Invoke(Key, Value);
            }

            public string GetSortedKey()
            {
                // Fixed-width hex ticks sort the same way as time when compared as ordinal
                // strings; the key is appended to keep entries unique.
                return Expiration.Ticks.ToString("X16") + Key;
            }
        }
    }
}
