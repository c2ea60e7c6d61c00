/*
 * Raises event handlers and actions so that one failing subscriber cannot stop the others or reach
 * the caller. Each overload splits the multicast delegate into its invocation list and calls every
 * target through DynamicInvoke inside its own try block. Any exception is passed to Log.Error and
 * the loop moves on.
 */
using System;

namespace PriroTia.Common
{
    public static class EventHandlerEx
    {
        public static void InvokeSafe(this EventHandler eventHandler, object sender, EventArgs e)
        {
            // A null delegate means no subscribers, so nothing runs and nothing is logged.
            if (eventHandler == null) return;
            try
            {
                // Targets run in subscription order; a throw from one is logged and the next still
                // runs.
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    // DynamicInvoke wraps a handler's exception in a TargetInvocationException,
                    // and that wrapper is what gets logged.
                    try { d.DynamicInvoke(sender, e); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }

        public static void InvokeSafe<T>(this EventHandler<T> eventHandler, object sender, T e)
        {
            if (eventHandler == null) return;
            try
            {
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    try { d.DynamicInvoke(sender, e); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }

        public static void InvokeSafe(this Action eventHandler)
        {
            if (eventHandler == null) return;
            try
            {
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    try { d.DynamicInvoke(); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }

        public static void InvokeSafe<T1>(this Action<T1> eventHandler, T1 p1)
        {
            if (eventHandler == null) return;
            try
            {
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    try { d.DynamicInvoke(p1); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }

        public static void InvokeSafe<T1, T2>(this Action<T1, T2> eventHandler, T1 p1, T2 p2)
        {
            if (eventHandler == null) return;
            try
            {
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    try { d.DynamicInvoke(p1, p2); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }

        public static void InvokeSafe<T1, T2, T3>(this Action<T1, T2, T3> eventHandler, T1 p1, T2 p2, T3 p3)
        {
            if (eventHandler == null) return;
            try
            {
                foreach (Delegate d in eventHandler.GetInvocationList())
                {
                    try { d.DynamicInvoke(p1, p2, p3); }
                    catch (Exception ex) { Log.Error(ex, false); }
                }
            }
            catch (Exception ex) { Log.Error(ex, false); }
        }
    }
}
