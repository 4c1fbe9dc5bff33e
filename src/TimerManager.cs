using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs delayed and repeating actions for the whole game. Due times are kept against Time.time, so
/// several MainCycle calls in one frame run a timer at most once.
/// </summary>
public class TimerManager
{
    public static TimerManager active = new TimerManager();

    private class Timer
    {
        public float seconds;
        public float dueTime;
        public Action action;
        public bool repeat;
        public int count = -1;
        public Action onEnd;
        public string name;
    }

    // Timers are added from worker threads and from inside timer actions, so the list is locked
    // and MainCycle runs over a copy.
    private List<Timer> timers = new List<Timer>();

    public void AddTimer(float seconds, Action action, bool repeat = false, string name = null)
    {
        lock (timers)
        {
            timers.Add(new Timer { seconds = seconds, dueTime = Time.time + seconds, action = action, repeat = repeat, name = name });
        }
    }

    /// <summary>
    /// Runs action every seconds, count times, then onEnd once.
    /// </summary>
    public void AddTimer(float seconds, Action action, int count, Action onEnd)
    {
        lock (timers)
        {
            timers.Add(new Timer { seconds = seconds, dueTime = Time.time + seconds, action = action, repeat = true, count = count, onEnd = onEnd });
        }
    }

    public void RemoveTimer(string name)
    {
        lock (timers)
        {
            if (timers.RemoveAll(x => x.name == name) == 0)
            {
                throw new KeyNotFoundException("There is no timer named " + name);
            }
        }
    }

    public void DeleteAll()
    {
        lock (timers)
        {
            timers.Clear();
        }
    }

    public void MainCycle()
    {
        List<Timer> due;
        lock (timers)
        {
            due = timers.FindAll(x => x.dueTime <= Time.time);
        }

        foreach (Timer timer in due)
        {
            bool isLast;
            lock (timers)
            {
                // An earlier action in this cycle may have removed it.
                if (!timers.Contains(timer))
                {
                    continue;
                }
                if (timer.count > 0)
                {
                    timer.count--;
                }
                isLast = !timer.repeat || timer.count == 0;
                if (isLast)
                {
                    timers.Remove(timer);
                }
                else
                {
                    timer.dueTime = Time.time + timer.seconds;
                }
            }

            timer.action();
            if (isLast)
            {
                timer.onEnd?.Invoke();
            }
        }
    }
}
