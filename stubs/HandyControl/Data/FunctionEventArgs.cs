/*
 * Stand-in for HandyControl.Data.FunctionEventArgs<T> from the HandyControl package: the event data
 * of SearchBar.SearchStarted, carrying the searched text in Info.
 */
using System;

namespace HandyControl.Data;

public class FunctionEventArgs<T> : EventArgs
{
    public FunctionEventArgs(T info)
    {
        Info = info;
    }

    public T Info { get; }
}
