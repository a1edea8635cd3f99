/*
 * Runs a delegate on a System.Threading.Timer and keeps every created timer in a static list, so
 * StopTimers can dispose them all when the service exits. On each tick the delegate is called once
 * per HandleCorps entry. It is called once with null instead if the method's MassTimerAttribute
 * sets TraverseCorp to false, or if there are no entries. Each call's exception is logged on its
 * own, so one failing entry does not skip the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Jalmevik.Mass
{
	public class MassTimer
	{
		public static IEnumerable<g.xdic> HandleCorps { get; set; }
		public delegate void TimerRouter(g.xdic cfg);
		private Timer __InnerTimer;
		private TimerRouter __Router;
		private bool isRunning = false;
		private bool allowLog = true;
		private bool doonce = false;

		private MassTimer(TimerRouter router, bool allowLog, int dueSecond, int periodSecond)
		{
			// When the config flag turns timers off, no router or inner timer is set. StartTimer
			// still adds the object to the list, and Stop accepts the null timer.
			if (!g.xcfg.Default.GetBoolean("debug.timer.enable", true)) return;

			__Router = router;

			// The attribute is read from the method behind the router delegate.
			var attr = g.xapi.attr<MassTimerAttribute>(__Router.Method, true);
			if (attr != null)
			{
				if (!attr.TraverseCorp)
				{
					doonce = true;
				}
			}

			this.allowLog = allowLog;
			__InnerTimer = new Timer(this.TimerRouterWrapper, null, dueSecond * 1000, periodSecond * 1000);
		}

		private void Stop(bool remove)
		{
			if (__InnerTimer != null)
			{
				__InnerTimer.Dispose();
				__InnerTimer = null;
			}
			if (remove)
			{
				__Timers.Remove(this);
			}
		}

		public void Stop()
		{
			this.Stop(true);
		}

		public static MassTimer StartTimer(
			TimerRouter router,
			int periodSecond)
		{
			return StartTimer(router, periodSecond, 0, true);
		}

		public static MassTimer StartTimer(
			TimerRouter router,
			int periodSecond,
			int dueSecond)
		{
			return StartTimer(router, periodSecond, dueSecond, true);
		}

		public static MassTimer StartTimer(
			TimerRouter router,
			int periodSecond,
			int dueSecond,
			bool allowLog)
		{
			MassTimer timer = new MassTimer(router, allowLog, dueSecond, periodSecond);
			__Timers.Add(timer);
			return timer;
		}

		public static void StopTimers()
		{
			foreach (MassTimer timer in __Timers)
			{
				// Stop(false) leaves list removal to the Clear below, because removing items
				// inside this foreach would invalidate the enumeration.
				timer.Stop(false);
			}
			__Timers.Clear();
		}
		private static List<MassTimer> __Timers = new List<MassTimer>();

		private void TimerRouterWrapper(object state)
		{
			// A tick that arrives while the previous one is still running is skipped rather than
			// run on top of it.
			if (isRunning) return;
			isRunning = true;

			if (!doonce && HandleCorps != null && HandleCorps.Count() > 0)
			{
				foreach (var cfg in HandleCorps) av(cfg);
			}
			else
			{
				av(null);
			}

			isRunning = false;
		}

		private void av(g.xdic cfg)
		{
			try
			{
				__Router.Invoke(cfg);
			}
			catch (Exception ex)
			{
				if (cfg != null)
				{
					// The entry is copied and its tuno key removed before logging; only its corpid
					// appears in the log line.
					g.xdic __cfg = new g.xdic();
					var __keys = cfg?.Keys == null ? null : cfg.Keys.ToArray();
					try
					{
						foreach (var x in __keys) { __cfg[x] = cfg[x]; }
					}
					catch { }
					__cfg.Remove("tuno");
					g.xlog.write(g.xloglevel.critical, "ERROR [Timer]\n{1}\n{0}\n", g.xerr.get_ex_text(ex), cfg == null ? "" : __cfg.GetString("corpid"));
				}
				g.xerr.save_exception(ex);
			}

		}

	}

	public class MassTimerAttribute : Attribute
	{
		public bool DataEnabled { get; set; } = true;
		/// <summary>
		/// true:遍历所有企业，false:单次执行
		/// </summary>
		public bool TraverseCorp { get; set; } = true;
	}
}
