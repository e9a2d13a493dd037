/*
 * Tracks, per mavnet mission sequence number, a paired mavlink sequence number and a completion
 * flag, in a SortedDictionary keyed by the mavnet number. A ReaderWriterLockSlim guards every
 * access, with read locks for the two queries and write locks for Reset and both setters, so the
 * map can be shared between threads. Lookups by mavnet number use the dictionary key, while
 * lookups by mavlink number scan entries in ascending mavnet order.
 */
using System.Collections.Generic;
using System.Threading;
using MavnetCore.Mavlink;
using NLog;

namespace melneMex
{
    public class MissionMapper
    {
        internal class MisssionMapperItem
        {
            public int mavnetSequence;
            public int mavlinkSequence;
            public bool isComplete { get; set; }
        }

        private SortedDictionary<int, MisssionMapperItem> _items;
        private Logger log = LogManager.GetCurrentClassLogger();
        private ReaderWriterLockSlim _itemsLock = new ReaderWriterLockSlim();

        public MissionMapper()
        {
            _items = new SortedDictionary<int, MisssionMapperItem>();
        }

        public void Reset()
        {
            _itemsLock.EnterWriteLock();
            try
            {
                _items.Clear();
            }
            finally
            {
                _itemsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns false both for an unknown mavnet number and for a known one not yet complete.
        /// </summary>
        public bool IsComplete(int mavnetSequence)
        {
            _itemsLock.EnterReadLock();
            try
            {
                if (_items.TryGetValue(mavnetSequence, out MisssionMapperItem _record))
                {
                    return _record.isComplete;
                }

                return false;
            }
            finally
            {
                _itemsLock.ExitReadLock();
            }
        }

        public bool IsLoaded(int mavnetSequence)
        {
            _itemsLock.EnterReadLock();
            try
            {
                return _items.ContainsKey(mavnetSequence);
            }
            finally
            {
                _itemsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Creates the entry if the mavnet number is new, otherwise overwrites its mavlink number
        /// and completion flag.
        /// </summary>
        public void SetStateByMavNetKey(int mavnetSequence, int mavlinkSequence, bool isComplete = false)
        {
            _itemsLock.EnterWriteLock();
            try
            {

                if (_items.TryGetValue(mavnetSequence, out MisssionMapperItem _record))
                {
                    _record.mavlinkSequence = mavlinkSequence;
                    _record.isComplete = isComplete;
                    return;
                }

                MisssionMapperItem newRecord = new MisssionMapperItem()
                {
                    mavnetSequence = mavnetSequence,
                    mavlinkSequence = mavlinkSequence,
                    isComplete = isComplete,
                };

                _items.Add(mavnetSequence, newRecord);
            }
            finally
            {
                _itemsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Updates only an existing entry, the first one in ascending mavnet order whose mavlink
        /// number matches; no entry is created when none matches.
        /// </summary>
        public void SetStateByMavlinkKey(int mavnetSequence, int mavlinkSequence, bool isComplete = false)
        {
            MisssionMapperItem record = null;
            _itemsLock.EnterWriteLock();

            try
            {
                foreach (var item in _items)
                {
                    if (item.Value.mavlinkSequence == mavlinkSequence)
                    {
                        record = item.Value;
                        break;
                    }
                }

                // unable to find record using mavlink key.
                if (record == null)
                {
                    return;
                }

                record.mavlinkSequence = mavlinkSequence;
                record.isComplete = isComplete;
            }
            finally
            {
                _itemsLock.ExitWriteLock();
            }
        }
    }
}
