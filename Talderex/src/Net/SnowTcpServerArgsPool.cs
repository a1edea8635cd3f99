/*
 * Recycles SocketAsyncEventArgs objects in a stack guarded by a lock on that stack. When the stack
 * is empty, Pop creates a new args object and pairs it with a fresh TToken, so that each refers to
 * the other through UserToken and _ea.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace Talderex.Net
{
    internal class SnowTcpServerArgsPool<TToken>
        where TToken : SnowTcpServerToken, new()
    {
        Stack<SocketAsyncEventArgs> _pool;
        /// <summary>
        /// The capacity only presizes the stack and does not limit how many items are pushed or
        /// created.
        /// </summary>
        public SnowTcpServerArgsPool(int capacity)
        {
            this._pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        public void Clear()
        {

            lock (this._pool)
                this._pool.Clear();
        }

        public void Push(SocketAsyncEventArgs item)
        {
            if (item == null) throw new ArgumentNullException("item");
            lock (this._pool)
                this._pool.Push(item);
        }

        public SocketAsyncEventArgs Pop()
        {
            lock (this._pool)
            {
                try
                {
                    return this._pool.Pop();
                }
                catch (InvalidOperationException)
                {
                    // An empty Stack throws InvalidOperationException from Pop, and that is the
                    // signal to allocate instead of waiting. Push rejects null, so Pop never
                    // returns null.
                    var ea = new SocketAsyncEventArgs();
                    var so = new TToken();
                    ea.UserToken = so;
                    so._ea = ea;
                    return ea;
                }

            }
        }

        public int Count
        {
            get { return this._pool.Count; }
        }
    }
}
