/*
 * Base for monitored items that report whether they run and are inputs, with configurable name,
 * aliases and flags; Enabled, ShowInMonitor and IncludeInMasterIndicator start true, Default
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class MonitorItemBase
{
	public MonitorItemBase()
	{
		Enabled = true;
		ShowInMonitor = true;
		IncludeInMasterIndicator = true;
	}

	[Configurable("name")]
	public string Name { get; set; }

	[Configurable("aliases")]
	public string Aliases { get; set; }

	[Configurable("enabled")]
	public bool Enabled { get; set; }

	[Configurable("default")]
	public bool Default { get; set; }

	[Configurable("showInMonitor")]
	public bool ShowInMonitor { get; set; }

	[Configurable("includeInMasterIndicator")]
	public bool IncludeInMasterIndicator { get; set; }

	public abstract bool IsRunning();
	public abstract bool IsInput();

	/// <summary>
	/// Splits on commas, trims and drops empties: " a, ,b " gives a, b; null gives nothing.
	/// </summary>
	public IEnumerable<string> GetAliasList()
	{
		return (Aliases ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x));
	}
}
