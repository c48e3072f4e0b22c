/*
 * Drives a ServerSync ConfigSync object entirely through reflection, working from an Assembly
 * passed in rather than compile-time types. Initialize must run first: it creates the instance and
 * sets its display name and both version members, storing the object and its Type in shared static
 * fields. The Add methods then look up a public one-parameter method by name, closing generic ones
 * over the entry's value type, and invoke it. Reset clears the static state, after which Add calls
 * throw until Initialize runs again.
 */
using System;
using System.Reflection;

namespace DrameVia
{
	internal static class ServerSyncBridge
	{
		private static object sync;
		private static Type syncType;

		internal static void Initialize(
			Assembly serverSyncAssembly,
			string pluginGuid,
			string displayName,
			string version)
		{
			if (serverSyncAssembly == null)
			{
				throw new ArgumentNullException("serverSyncAssembly");
			}
			// Passing true makes GetType throw if the type is missing instead of returning null.
			syncType = serverSyncAssembly.GetType("ServerSync.ConfigSync", true);
			sync = Activator.CreateInstance(syncType, new object[] { pluginGuid });
			if (sync == null)
			{
				throw new InvalidOperationException("ServerSync.ConfigSync could not be created.");
			}
			SetMember("DisplayName", displayName);
			SetMember("CurrentVersion", version);
			// The minimum required version is set equal to the current version.
			SetMember("MinimumRequiredVersion", version);
		}

		internal static void AddLockingConfigEntry(BepInEx.Configuration.ConfigEntry<bool> entry)
		{
			if (entry == null)
			{
				throw new ArgumentNullException("entry");
			}
			InvokeEntryMethod("AddLockingConfigEntry", entry, typeof(bool));
		}

		internal static void AddConfigEntry<T>(BepInEx.Configuration.ConfigEntry<T> entry)
		{
			if (entry == null)
			{
				throw new ArgumentNullException("entry");
			}
			// After registering, SynchronizedConfig on the returned object is set to true, trying
			// a writable public property first and then a public field; if neither exists,
			// MissingMemberException is thrown.
			object synced = InvokeEntryMethod("AddConfigEntry", entry, typeof(T));
			if (synced == null)
			{
				throw new InvalidOperationException("ServerSync.AddConfigEntry returned null.");
			}
			Type type = synced.GetType();
			PropertyInfo prop = type.GetProperty(
				"SynchronizedConfig",
				BindingFlags.Instance | BindingFlags.Public);
			if (prop != null && prop.CanWrite)
			{
				prop.SetValue(synced, true, null);
				return;
			}
			FieldInfo field = type.GetField(
				"SynchronizedConfig",
				BindingFlags.Instance | BindingFlags.Public);
			if (field != null)
			{
				field.SetValue(synced, true);
				return;
			}
			throw new MissingMemberException(type.FullName, "SynchronizedConfig");
		}

		internal static void Reset()
		{
			sync = null;
			syncType = null;
		}

		private static object InvokeEntryMethod(string name, object entry, Type valueType)
		{
			// The statics are copied to locals so that a Reset during the call cannot null them
			// between the check and their use.
			object localSync = sync;
			Type localType = syncType;
			if (localSync == null || localType == null)
			{
				throw new InvalidOperationException(
					"ServerSyncBridge was used before initialization.");
			}
			foreach (MethodInfo method in localType.GetMethods(
				BindingFlags.Instance | BindingFlags.Public))
			{
				if (!string.Equals(method.Name, name, StringComparison.Ordinal))
				{
					continue;
				}
				if (method.GetParameters().Length != 1)
				{
					continue;
				}
				MethodInfo candidate = method;
				// A generic candidate is closed over the value type, e.g. AddConfigEntry<T> with
				// int becomes AddConfigEntry<int>, whose ConfigEntry<int> parameter accepts an int
				// entry; the first method that matches is invoked.
				if (method.IsGenericMethodDefinition)
				{
					Type[] genericArgs = method.GetGenericArguments();
					if (genericArgs.Length != 1)
					{
						continue;
					}
					candidate = method.MakeGenericMethod(valueType);
				}
				ParameterInfo[] parameters = candidate.GetParameters();
				// Overloads whose single parameter cannot hold this entry are skipped.
				if (!parameters[0].ParameterType.IsInstanceOfType(entry))
				{
					continue;
				}
				return candidate.Invoke(localSync, new object[] { entry });
			}
			throw new MissingMethodException(localType.FullName, name);
		}

		/// <summary>
		/// Sets a public member on the sync object, preferring a writable property over a field,
		/// and throws MissingMemberException when neither is found.
		/// </summary>
		private static void SetMember(string name, object value)
		{
			PropertyInfo prop = syncType.GetProperty(
				name,
				BindingFlags.Instance | BindingFlags.Public);
			if (prop != null && prop.CanWrite)
			{
				prop.SetValue(sync, value, null);
				return;
			}
			FieldInfo field = syncType.GetField(
				name,
				BindingFlags.Instance | BindingFlags.Public);
			if (field != null)
			{
				field.SetValue(sync, value);
				return;
			}
			throw new MissingMemberException(syncType.FullName, name);
		}
	}
}
