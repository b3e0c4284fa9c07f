/*
 * Holds one integer with a change event: SetValue stores the value and then invokes the registered
 * handlers even when the value is unchanged, while GetValue and ReadValue both return it.
 */
using System;

public sealed class ChangeNotifier
{
    int m_value;
    event Action m_changed;

    public int GetValue()
    {
        return m_value;
    }

    public void SetValue(int value)
    {
        m_value = value;
        m_changed?.Invoke();
    }

    public int ReadValue()
    {
        return m_value;
    }

    public void AddChangeHandler(Action handler)
    {
        m_changed += handler;
    }

    public void RemoveChangeHandler(Action handler)
    {
        m_changed -= handler;
    }
}
