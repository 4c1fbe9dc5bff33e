/*
 * Lets a Task run inside a Unity coroutine. Each enumerator yields once per frame until the task
 * completes, then rethrows its AggregateException if the task faulted; the generic form passes the
 * result to callback.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

public static class TaskExtensions
{
    public static IEnumerator AsIEnumerator(this Task task)
    {
        while (!task.IsCompleted)
        {
            yield return null;
        }
        if (task.IsFaulted)
        {
            throw task.Exception;
        }
    }

    public static IEnumerator AsIEnumerator<T>(this Task<T> task, Action<T> callback)
    {
        while (!task.IsCompleted)
        {
            yield return null;
        }
        if (task.IsFaulted)
        {
            throw task.Exception;
        }
        callback.Invoke(task.Result);
    }
}
