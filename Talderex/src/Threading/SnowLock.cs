/*
 * Keeps named, non-blocking reader/writer locks in one static dictionary that all threads share,
 * guarded by locking the dictionary itself. Each entry is a two-element array: [0] is 1 while a
 * writer holds the name, and [1] counts readers. Lock methods return false instead of waiting. An
 * entry is removed as soon as both numbers reach 0, so an absent name means unlocked; for example,
 * two LockRead calls give {0, 2}, LockWrite then returns false, and after two UnlockRead calls
 * LockWrite succeeds with {1, 0}.
 */
using System.Collections.Generic;

namespace Talderex.Threading
{
    /// <summary>
    /// 进程锁管理类
    /// </summary>
    public static class SnowLock
    {
        /// <summary>
        /// 锁集合
        /// </summary>
        private static Dictionary<string, int[]> __Locks = new Dictionary<string, int[]>();

        /// <summary>
        /// 对指定名称的锁定进行写锁定
        /// </summary>
        /// <param name="lockname">锁定名</param>
        /// <returns>锁定成功返回 True, 已被锁定返回 False</returns>
        public static bool LockWrite(string lockname)
        {
            lock (__Locks)
            {
                if (__Locks.ContainsKey(lockname))
                {
                    // Entries at 0 and 0 are removed on unlock, so finding one breaks the
                    // invariant and throws. Otherwise a writer or readers hold the name.
                    if (__Locks[lockname][0] == 0 && __Locks[lockname][1] == 0)
                    {
                        throw new SnowException();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // A writer is granted only when the name has no entry at all, meaning no
                    // readers and no writer.
                    __Locks.Add(lockname, new int[] { 1, 0 });
                    return true;
                }
            }
        }

        /// <summary>
        /// 对指定名称的锁定进行写锁定解锁
        /// </summary>
        /// <param name="lockname">锁定名</param>
        public static void UnlockWrite(string lockname)
        {
            lock (__Locks)
            {
                if (__Locks.ContainsKey(lockname))
                {
                    if (__Locks[lockname][0] == 1)
                    {
                        __Locks[lockname][0] = 0;
                    }

                    // If readers remain, as when UnlockWrite is called on an entry {0, 2}, the
                    // entry is kept and SnowException is thrown.
                    if (__Locks[lockname][0] == 0 && __Locks[lockname][1] == 0)
                    {
                        __Locks.Remove(lockname);
                    }
                    else
                    {
                        throw new SnowException();
                    }
                }
                else
                {
                    throw new SnowException();
                }
            }
        }

        /// <summary>
        /// 对指定名称的锁定进行读锁定
        /// </summary>
        /// <param name="lockname">锁定名</param>
        public static bool LockRead(string lockname)
        {
            lock (__Locks)
            {
                if (__Locks.ContainsKey(lockname))
                {
                    // Readers share the name while no writer holds it, so {0, 1} becomes {0, 2};
                    // with a writer holding it ({1, 0}), the call returns false.
                    if (__Locks[lockname][0] == 0)
                    {
                        __Locks[lockname][1]++;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    __Locks.Add(lockname, new int[] { 0, 1 });
                    return true;
                }
            }
        }

        /// <summary>
        /// 对指定名称的锁定进行读锁解锁
        /// </summary>
        /// <param name="lockname">锁定名</param>
        public static void UnlockRead(string lockname)
        {
            lock (__Locks)
            {
                if (__Locks.ContainsKey(lockname))
                {
                    if (__Locks[lockname][0] == 0 && __Locks[lockname][1] > 0)
                    {
                        __Locks[lockname][1]--;
                    }
                    else
                    {
                        throw new SnowException();
                    }

                    // The last reader removes the entry, after which LockWrite can succeed.
                    if (__Locks[lockname][0] == 0 && __Locks[lockname][1] == 0)
                    {
                        __Locks.Remove(lockname);
                    }
                }
                else
                {
                    throw new SnowException();
                }
            }
        }
    }
}
