/*
 * Loads and activates a set of chain documents while reporting progress. Documents arrive through
 * OnDocumentLoaded, which queues them and tallies their objects and plugins. LoadChains then holds
 * the racks the chains reference, activates each chain in order, and releases the racks again.
 * Activation callbacks update counters that the FrameEventArgs getters expose to the progress
 * reporter, and a false reply from the reporter throws OperationCanceledException to abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;

sealed class RackTreeLoader : IChainListener, IActivationListener, FrameEventArgs
{
	HostController _host;
	ILoadProgress _progress;
	/// <summary>
	/// Number of leading entries in _chains that have been activated; OnDocumentUnloading
	/// deactivates only those.
	/// </summary>
	int _activatedChainCount;
	int _totalObjectCount;
	int _pluginCount;
	int _activatedObjectCount;
	int _activatedPluginCount;
	PluginHost _lastPlugin;
	int _loadingPluginCount;
	List<RackDocument> _chains = new List<RackDocument>();

	public RackTreeLoader(HostController host)
	{
		_host = host;
		_progress = host.GetActiveLayout();
	}

	void IChainListener.OnDocumentLoaded(RackDocument doc)
	{
		_chains.Add(doc);
		_totalObjectCount += doc.GetObjects().Count;
		_pluginCount += doc.GetObjects().Count(x => x is PluginHost);
	}

	void IChainListener.OnDocumentUnloading(RackDocument doc)
	{
		if (_chains.IndexOf(doc) < _activatedChainCount)
			doc.Deactivate();
	}

	void IActivationListener.OnObjectActivating(RoutableObject obj)
	{
		if (obj is PluginHost)
		{
			_loadingPluginCount++;
			_lastPlugin = obj as PluginHost;
		}

		// A cancel from the progress reporter surfaces as an exception, which the catch in
		// LoadChains turns into releasing the chains.
		if (_progress != null && !_progress.ReportProgress(this))
			throw new OperationCanceledException();
	}

	void IActivationListener.OnObjectActivated(RoutableObject obj)
	{
		_activatedObjectCount++;
		if (obj is PluginHost)
			_activatedPluginCount++;

		if (_progress != null && !_progress.ReportProgress(this))
			throw new OperationCanceledException();
	}

	public void LoadChains()
	{
		DebugLog.Error("Loading chains");

		using (DebugLog.BeginScope())
		{
			int originalCount = _chains.Count;
			if (_progress != null)
				_progress.BeginLoad(this);

			var racks = new List<Rack>();
			try
			{
				var rackFiles = _chains.SelectMany(x => x.GetEmbeddedObjects()).Select(x => x.RackFile).ToList();
				foreach (var file in rackFiles)
				{
					// A rack that fails to load is skipped so the remaining racks and chains still
					// load.
					try
					{
						var rack = _host.GetDocumentStore().AcquireItem<Rack>(file, this);
						racks.Add(rack);
					}
					catch
					{
					}
				}

				var embeddedHosts = _chains.SelectMany(x => x.GetAllObjects().OfType<RackHost2>().Where(y => y.IsEmbedded())).ToList();
				foreach (var host in embeddedHosts)
				{
					try
					{
						_host.GetDocumentStore().AcquireDocument(host.EmbeddedRack, this);
						racks.Add(host.EmbeddedRack);
					}
					catch
					{
					}
				}

				for (int i = 0; i < _chains.Count; i++)
				{
					_chains[i].Activate(_host.GetAudioEngine(), this);
					// Set after each successful Activate, so if a later chain throws, the count
					// still covers exactly the chains that did activate.
					_activatedChainCount = i + 1;
				}
			}
			catch
			{
				// Only the chains present on entry are released before the exception is rethrown.
				for (int i = 0; i < originalCount; i++)
				{
					_host.GetDocumentStore().ReleaseItem(_chains[i], this);
				}
				throw;
			}
			finally
			{
				// Runs on both success and failure, so the racks are held only for the duration of
				// this call.
				racks.ForEach(ReleaseRack);
				if (_progress != null)
					_progress.EndLoad(this);
			}
		}

		DebugLog.Error("Finished loading chains");
	}

	int FrameEventArgs.GetChainCount()
	{
		return _chains.Count;
	}

	int FrameEventArgs.GetTotalObjectCount()
	{
		return _totalObjectCount;
	}

	int FrameEventArgs.GetPluginCount()
	{
		return _pluginCount;
	}

	int FrameEventArgs.GetActivatedChainCount()
	{
		return _activatedChainCount;
	}

	int FrameEventArgs.GetActivatedObjectCount()
	{
		return _activatedObjectCount;
	}

	int FrameEventArgs.GetActivatedPluginCount()
	{
		return _activatedPluginCount;
	}

	PluginHost FrameEventArgs.GetLastPlugin()
	{
		return _lastPlugin;
	}

	int FrameEventArgs.GetLoadingPluginCount()
	{
		return _loadingPluginCount;
	}

	void ReleaseRack(Rack rack)
	{
		_host.GetDocumentStore().ReleaseItem(rack, null);
	}
}
