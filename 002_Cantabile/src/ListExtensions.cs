/*
 * List helpers, plus event arguments carrying a message and a continue flag.
 */
using System;
using System.Collections.Generic;

static class ListExtensions
{
    /// <summary>
    /// toIndex counts after removal: moving 0 to 2 in [a,b,c] gives [b,c,a].
    /// </summary>
    public static void MoveItem<T>(this List<T> list, int fromIndex, int toIndex)
    {
        if (fromIndex == toIndex)
            return;

        var t = list[fromIndex]; 
        list.RemoveAt(fromIndex);
        list.Insert(toIndex, t);
    }

    /// <summary>
    /// Keeps item order: inserting [x,y] at 1 into [a,b] gives [a,x,y,b].
    /// </summary>
    public static void InsertRange<T>(this IList<T> list, int index, IEnumerable<T> items)
    {
        foreach (var i in items)
        {
            list.Insert(index++, i);
        }
    }
}

class StatusEventArgs : EventArgs
{
    public StatusEventArgs(string inputFilename)
    {
        message = inputFilename;
    }

    public string GetMessage()
    {
        return message;
    }

    public bool GetCanContinue()
    {
        return canContinue;
    }

    public void SetCanContinue(bool value)
    {
        canContinue = value;
    }


    string message;
    /// <summary>
    /// Starts true until SetCanContinue changes it.
    /// </summary>
    bool canContinue = true;
}
