/// <summary>
/// Callback signatures: change events pass a sender and an event-args object; message and log
/// callbacks pass a source and text, and log callbacks also pass an archive entry.
/// </summary>
internal delegate void ItemChangedHandler(object sender, StatusEventArgs e);

internal delegate void StateChangedHandler(object sender, StateEventArgs e);

internal delegate void ItemStateHandler(object sender, StateEventArgs e);

internal delegate void ItemEventHandler(object sender, StatusEventArgs e);

internal delegate void ControlEventHandler(object sender, ControlEventArgs e);

internal delegate void MessageHandler(ReportSource source, string message);

internal delegate void LogHandler(LogSource source, ArchiveEntry entry, string message);
