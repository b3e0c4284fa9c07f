using System;

/// <summary>
/// An object (or group of objects) that can be suspended and resumed with its document, and that
/// can report when pending work has completed.
/// </summary>
public interface ILifecycle
{
    // Call the callback once pending work has completed
    void __n0e099b0d55e841bd63c54cf8(Action callback);

    // Suspend / release
    void __n12ffcab87ee8cb704e57cd40();

    // Resume / start
    void __n59c1b104470c58c201b87c9b();

    void Release() => __n12ffcab87ee8cb704e57cd40();
    void Start() => __n59c1b104470c58c201b87c9b();
}
