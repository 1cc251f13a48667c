using System;
using System.Collections.Generic;


namespace Brimerel.MIP.Reader.Simulator.Support {

    /// <summary>
    /// Represents a queue of <b>TItem</b> objects that can contain sub-queues
    /// of <b>TItem</b> objects.
    /// </summary>
    /// <typeparam name="T">
    /// The type of object to be queued.
    /// </typeparam>
    public class RecursiveQueue<T> {

        /// <summary>
        /// Set when a level is left, so that the next dequeue returns the parent's current item
        /// again instead of advancing past it.
        /// </summary>
        private bool						_returnLastItem;
        private readonly Stack<StackItem>	_stack		= new Stack<StackItem>();
        private StackItem					_currentQueue;


        public RecursiveQueue () {
            _currentQueue = new StackItem();
        }


        /// <summary>
        /// Gets the number of queue levels that contain items.
        /// </summary>
        /// <value>
        /// The number of queue levels that contain items.
        /// </value>
        public int Depth {
            // Counts each pushed parent level, plus the current level when it still has queued
            // items or a current item.
            get {
                int count		= _stack.Count;

                StackItem entry	= _currentQueue;
                if (entry != null) {
                    if (HasItems(entry, true)) {
                        count++;
                    }
                }

                return count;
            }
        }


        /// <summary>
        /// Gets the number of items in the top-level queue.
        /// </summary>
        /// <value>
        /// The number of items in the top-level queue.
        /// </value>
        public int TopLevelCount {
            get {
                StackItem entry	= _currentQueue;
                if (entry != null) {
                    return entry.ItemCount;
                }

                return 0;
            }
        }


        /// <summary>
        /// Adds an object to the tail of the curent level queue. 
        /// </summary>
        /// <param name="item">
        /// The object to add to the top-level work queue.
        /// </param>
        public void Enqueue (T item) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            // _currentQueue becomes null once the top level has been exhausted, and a new level is
            // started here in that case.
            StackItem entry	= _currentQueue;
            if (entry != null) {
                entry.PushTail(item);
            }
            else {
                entry	= new StackItem();
                entry.PushTail(item);
                _currentQueue	= entry;
            }
        }


        /// <summary>
        /// Removes or returns the object at the head of the queue.
        /// </summary>
        /// <param name="item">
        /// The variable where the object is returned.
        /// </param>
        /// <returns>
        /// <b>true</b> if the operation succeeded; <b>false</b> otherwise.
        /// </returns>
        public bool TryDequeue (out T item) {
            // When the current level runs dry, this drops back through parent levels. Each parent
            // first returns its current item again, then advances.
            StackItem entry	= _currentQueue;
            if (entry != null) {
                StackItem queue;
                if (NextItemRecursive(entry, out queue)) {
                    item	= queue.CurrentItem.Value;
                    return true;
                }
            }

            item	= default(T);
            return false;
        }


        /// <summary>
        /// Does not fall back to parent levels; it returns false once this level has no more items.
        /// </summary>
        public bool TryDequeueCurrent (out T item) {
            StackItem entry	= _currentQueue;
            if (entry != null) {
                if (NextItem(entry)) {
                    item	= entry.CurrentItem.Value;
                    return true;
                }
            }

            item	= default(T);
            return false;
        }


        /// <summary>
        /// Starts a new queue level on the current queue item.
        /// </summary>
        public void EnterNextLevel () {
            // Does nothing unless the current level has a current or queued item. That item is the
            // one revisited when the child level is left.
            StackItem entry	= _currentQueue;
            if (entry != null) {
                if (HasItems(entry, true)) {
                    _stack.Push(entry);
                    _currentQueue	= new StackItem();
                }
            }
        }


        /// <summary>
        /// Removes the current queue level, returning to the parent level.
        /// </summary>
        /// <returns>
        /// <b>true</b> if a parent level exists; <b>false</b> otherwise.
        /// </returns>
        /// <remarks>
        /// If the current level is the top level queue, its contents are discarded.
        /// </remarks>
        public bool DiscardCurrentLevel () {
            StackItem entry;
            return LeaveCurrentLevel(out entry);
        }


        private static bool HasItems (StackItem queue, bool includeLastItem) {
            if (queue.ItemCount > 0) {
                return true;
            }
            if (includeLastItem) {
                if (queue.CurrentItem.HasValue) {
                    return true;
                }
            }

            return false;
        }


        private bool NextItem (StackItem queue) {
            if (_returnLastItem) {
                _returnLastItem	= false;
                if (queue.CurrentItem.HasValue) {
                    return true;
                }
            }

            if (queue.ItemCount > 0) {
                queue.PopHead();
                return true;
            }

            return false;
        }


        private bool NextItemRecursive (StackItem queue, out StackItem nextQueue) {
            StackItem queueItem	= queue;
            do {
                if (NextItem(queueItem)) {
                    nextQueue	= queueItem;
                    return true;
                }
            } while (LeaveCurrentLevel(out queueItem));

            nextQueue	= null;
            return false;
        }


        /// <summary>
        /// Leaving the top level sets _currentQueue to null, which discards its contents. A later
        /// Enqueue creates a fresh level.
        /// </summary>
        private bool LeaveCurrentLevel (out StackItem nextQueue) {
            if (_stack.Count > 0) {
                StackItem previousQueue	= _stack.Pop();
                _currentQueue			= previousQueue;
                _returnLastItem			= true;
                nextQueue				= previousQueue;
                return true;
            }

            _currentQueue	= null;
            nextQueue		= null;
            return false;
        }


        /// <summary>
        /// A default instance has HasValue false, which marks a level whose head has not yet been
        /// popped.
        /// </summary>
        private struct QueueItem {

            private readonly	T		_value;
            private readonly	bool	_hasValue;

            public QueueItem ( T value ) {
                _value		= value;
                _hasValue	= true;
            }


            public bool HasValue {
                get { return _hasValue; }
            }


            public T Value {
                get { return _value; }
            }
        }


        private class StackItem {

            private readonly	Queue<T>	_queue	= new Queue<T>();

            private				QueueItem	_currentItem;


            public StackItem () {
            }


            public int ItemCount {
                get { return _queue.Count; }
            }


            public QueueItem CurrentItem {
                get { return _currentItem; }
            }


            public void PushTail (T item) {
                _queue.Enqueue(item);
            }


            /// <summary>
            /// Dequeue throws if the queue is empty, so callers check ItemCount first.
            /// </summary>
            public void PopHead () {
                T item			= _queue.Dequeue();
                _currentItem	= new QueueItem(item);
            }
        }
    }
}
