/*
 * Keeps a thread-safe set of plugin objects, finds them by reflection over loaded assemblies, and
 * relays their command events to its own subscribers. Discovery reads public static properties
 * marked with PluginAttribute whose values are IPlugin instances, and it collects exceptions
 * instead of throwing them. Loading adds a plugin to a hash set under a recursive reader-writer
 * lock, subscribes to its two events and sets its HostInfo to this manager. Unloading reverses
 * those steps, and queries take a read lock.
 */
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Threading;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calmezo.Connector;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Collections;
using System.Reflection;

namespace Calmezo.Connector.Modularity
{
	/// <summary>
	/// Each loaded plugin gets this instance as its HostInfo, which exposes the settable IsLoggedIn
	/// and LocalTimeZone values.
	/// </summary>
	public sealed class PluginManager : IHostInfo
	{
		#region Events

		/// <summary>
		/// Raised with the plugin's own event args, but with this manager as the sender.
		/// </summary>
		public event EventHandler<ReadOnlyPluginCommandEventArgs> CommandsChanged;
		public event EventHandler CommandsCleared;

		#endregion

		#region Public

		public Boolean IsLoggedIn { get; set; }

		public DateTimeZone LocalTimeZone { get; set; }

		public IEnumerable<IPlugin> GetLoadedPlugins()
		{
			return _locker.ReadOnly(() =>
			{
				// ToArray copies the set while the read lock is held, so callers enumerate a
				// snapshot after the lock is released.
				return _loadedPlugins.ToArray().ExceptNulls();
			});
		}

		/// <summary>
		/// Plugins are cleared one at a time. The first failure is rethrown as an
		/// InvalidOperationException with the same message, which leaves the remaining plugins
		/// uncleared.
		/// </summary>
		public void ClearCommands()
		{
			foreach (IPlugin p in GetLoadedPlugins())
			{
				try
				{
					p.ClearCommands();
				}
				catch (Exception exc)
				{
					throw new InvalidOperationException(exc.Message, exc);
				}
			}
		}

		public ReadOnlyPluginCommand[] GetCommands()
		{
			// Each plugin's GetCommands runs on the snapshot, outside the lock.
			return GetLoadedPlugins().SelectMany((IPlugin p) => p.GetCommands()).ToArray();
		}

		public Boolean IsPluginLoaded(IPlugin plugin)
		{
			Check.ThrowIfArgIsNull(plugin, nameof(plugin));
			return _locker.ReadOnly(() => _loadedPlugins.Contains(plugin));
		}

		public IPlugin FindPluginByUniqueIdentifier(String uniqueIdentifier)
		{
			return _locker.ReadOnly(() => _loadedPlugins.FirstOrDefault((IPlugin p) => p.UniqueIdentifier == uniqueIdentifier));
		}

		public IPlugin FindPluginByDeviceType(String type)
		{
			// A blank or whitespace type returns null without taking the lock.
			if (type.IsEmptyOrWhitespace())
			{
				return null;
			}

			return _locker.ReadOnly(() =>
			{
				return _loadedPlugins.ExceptNulls().FirstOrDefault(p => p.SupportedDeviceTypes.ExceptNulls().Contains(type));
			});
		}

		/// <summary>
		/// Returns true if the same plugin is already in the set or has just been added. Returns
		/// false if a different plugin with the same UniqueIdentifier is loaded. For example, with
		/// A (id "x") loaded, loading B (id "x") returns false, and B is neither subscribed nor
		/// given a HostInfo.
		/// </summary>
		public Boolean TryLoadPlugin(IPlugin plugin)
		{
			Check.ThrowIfArgIsNull(plugin, nameof(plugin));

			return _locker.Write(() =>
			{
				if (_loadedPlugins.Contains(plugin))
				{
					return true;
				}
				else if (_loadedPlugins.Where(p => p.UniqueIdentifier == plugin.UniqueIdentifier).Any())
				{
					return false;
				}

				// This nested Write is allowed only because the lock supports recursion. The
				// subscriptions and HostInfo are set while the outer write lock is still held.
				_locker.Write(() => _loadedPlugins.Add(plugin));
				plugin.CommandsChanged += Plugin_CommandsChanged;
				plugin.CommandsCleared += Plugin_CommandsCleared;
				plugin.HostInfo = this;

				return true;
			});
		}

		public void UnloadPlugin(IPlugin plugin)
		{
			Check.ThrowIfArgIsNull(plugin, nameof(plugin));

			// Detaching happens before the lock is taken. Removing a handler that was never
			// attached has no effect, but HostInfo is set to null even for a plugin that was never
			// loaded.
			plugin.CommandsChanged -= Plugin_CommandsChanged;
			plugin.CommandsCleared -= Plugin_CommandsCleared;
			plugin.HostInfo = null;
			_locker.Write(() => _loadedPlugins.Remove(plugin));
		}

		public void LoadPlugins(IEnumerable<IPlugin> plugins)
		{
			Check.ThrowIfArgIsNull(plugins, nameof(plugins));

			// Null entries are skipped, and the result of TryLoadPlugin is ignored, so plugins
			// with duplicate identifiers are dropped silently.
			foreach (IPlugin p in plugins.ExceptNulls())
			{
				TryLoadPlugin(p);
			}
		}

		public IList<IPlugin> DiscoverAndLoadAllPlugins(out IList<Exception> thrownExceptions)
		{
			// DiscoverAllPlugins returns a list even on failure. The out exceptions cover
			// discovery only, not loading.
			var result = DiscoverAllPlugins(out thrownExceptions);

			if (result.IsNotNull())
			{
				LoadPlugins(result);
			}

			return result;
		}

		public IList<IPlugin> DiscoverPlugins(Assembly assembly, out IList<Exception> thrownExceptions)
		{
			var result = new List<IPlugin>();
			DiscoverPlugins(result, assembly, out thrownExceptions);
			return result;
		}

		/// <summary>
		/// Appends to the caller's list without clearing it. thrownExceptions is always a new list.
		/// </summary>
		public void DiscoverPlugins(IList<IPlugin> result, Assembly assembly, out IList<Exception> thrownExceptions)
		{
			Check.ThrowIfArgIsNull(assembly, nameof(assembly));

			thrownExceptions = new List<Exception>();

			try
			{
				DiscoverPluginsCore(result, assembly, thrownExceptions);
			}
			catch (Exception exc)
			{
				thrownExceptions.Add(exc);
			}
		}

		public IList<IPlugin> DiscoverAllPlugins(out IList<Exception> thrownExceptions)
		{
			thrownExceptions = new List<Exception>();
			var result = new List<IPlugin>();
			try
			{
				DiscoverAllPluginsCore(result, thrownExceptions);
			}
			catch (Exception exc)
			{
				thrownExceptions.Add(exc);
			}

			return result;
		}

		#endregion

		#region Private

		private readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		private readonly HashSet<IPlugin> _loadedPlugins = new HashSet<IPlugin>();

		private void DiscoverPluginsCore(IList<IPlugin> result, Assembly assembly, IList<Exception> thrownExceptions)
		{
			Type[] types = null;
			try
			{
				types = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException rtle)
			{
				// Keeps the types that did load, so one bad type does not hide the plugins among
				// the others.
				types = rtle.Types.ExceptNulls().ToArray();
				thrownExceptions.Add(rtle);
			}
			catch (Exception exc)
			{
				thrownExceptions.Add(exc);
			}

			// Any exception other than ReflectionTypeLoadException leaves types null, and that
			// assembly is skipped.
			if (types.IsNull())
			{
				return;
			}

			var properties = types.SelectMany((Type t) => t.GetProperties(BindingFlags.Public | BindingFlags.Static));
			var importProperties = properties.Where((PropertyInfo p) => p.GetCustomAttributes(false).OfType<PluginAttribute>().Any()).ToArray();

			foreach (var p in importProperties)
			{
				try
				{
					// GetValue(null) calls the static getter. A null or non-IPlugin value is
					// skipped, and a throwing getter is recorded so the remaining properties are
					// still read.
					IPlugin plugin = p.GetValue(null) as IPlugin;
					if (plugin == null)
					{
						continue;
					}

					result.Add(plugin);
				}
				catch (Exception exc)
				{
					thrownExceptions.Add(exc);
				}
			}
		}

		private void DiscoverAllPluginsCore(IList<IPlugin> result, IList<Exception> thrownExceptions)
		{
			// Only assemblies already loaded into the current AppDomain at the time of the call
			// are scanned.
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			if (assemblies.IsEmpty())
			{
				return;
			}

			foreach (Assembly assembly in assemblies.ExceptNulls())
			{
				IList<Exception> assemblyExceptions;
				var discoveredPlugins = this.DiscoverPlugins(assembly, out assemblyExceptions);
				thrownExceptions.AddRange(assemblyExceptions);
				if (discoveredPlugins.IsNotNull())
				{
					result.AddRange(discoveredPlugins);
				}
			}
		}

		private void OnCommandsChanged(ReadOnlyPluginCommandEventArgs args)
		{
			this.CommandsChanged.Raise(this, args);
		}

		private void OnCommandsCleared(EventArgs args)
		{
			this.CommandsCleared.Raise(this, args);
		}

		/// <summary>
		/// Both handlers forward the plugin's args unchanged and replace the sender with this
		/// manager.
		/// </summary>
		private void Plugin_CommandsChanged(Object sender, ReadOnlyPluginCommandEventArgs e) => this.OnCommandsChanged(e);
		private void Plugin_CommandsCleared(Object sender, EventArgs e) => this.OnCommandsCleared(e);

		#endregion
	}
}

/// <summary>
/// Contains auto generated versions constants
/// </summary>
internal class AssemblyVersionConstants
{
    public const string ManualVersion = "0.1.122";
    /// <summary>
    /// FullVersion is ManualVersion followed by AppVersionTimestamp as its fourth part.
    /// </summary>
    public const string FullVersion = "0.1.122.6838";
    private const string AppVersionTimestamp = "6838";
}
