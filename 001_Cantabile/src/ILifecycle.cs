using System;

/// <summary>
/// An object (or group of objects) that can be suspended and resumed with its document, and that
/// can report when pending work has completed.
/// </summary>
public interface ILifecycle
{
    // Call the callback once pending work has completed
    void WhenComplete(Action callback);

    // Suspend / release
    void Release();

    // Resume / start
    void Start();
}
