/*
 * Starts threads whose body runs inside a try/catch. An exception thrown by the delegate is passed
 * as text from xerr.get_ex_text to xmsgbox.error instead of escaping the thread.
 */
using System;
using g;

namespace Elvatix
{
    public class MaxHelper
    {
        public static System.Threading.Thread StartThread(System.Threading.ThreadStart start)
        {
            System.Threading.Thread thr = new System.Threading.Thread(wrapperThread);
            // The new thread receives the delegate as its start argument, and wrapperThread casts
            // it back.
            thr.Start(start);
            return thr;
        }

        public static System.Threading.Thread StartThread(System.Threading.ParameterizedThreadStart start, object parameter)
        {
            System.Threading.Thread thr = new System.Threading.Thread(wrapperParameterizedThread);
            // Thread.Start passes a single object, so the delegate and its argument travel
            // together in an array that wrapperParameterizedThread unpacks.
            object[] args = new[] { start, parameter };
            thr.Start(args);
            return thr;
        }

        static void wrapperThread(object obj)
        {
            var start = obj as System.Threading.ThreadStart;
            try
            {
                start.Invoke();
            }
            catch (System.Exception ex)
            {
                xmsgbox.error(xerr.get_ex_text(ex));
            }
        }

        static void wrapperParameterizedThread(object obj)
        {
            var objs = obj as object[];
            var start = objs[0] as System.Threading.ParameterizedThreadStart;
            object parameter = objs[1];
            try
            {
                start.Invoke(parameter);
            }
            catch (System.Exception ex)
            {
                xmsgbox.error(xerr.get_ex_text(ex));
            }
        }
    }
}
