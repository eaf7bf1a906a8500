/*
 * The small injector the services and providers are registered with: each class marked
 * [DiFramework.Injectable] is created once by Injector.CreateAll.
 */
using System;
using System.Linq;
using System.Reflection;

namespace DiFramework {
	[AttributeUsage(AttributeTargets.Class)]
	public class InjectableAttribute : Attribute {
	}

	public static class Injector {
		/// <summary>
		/// Creates one instance of each [Injectable] class of the assembly that derives from T,
		/// internal ones included.
		/// </summary>
		public static T[] CreateAll<T>(Assembly assembly) {
			return assembly.GetTypes()
				.Where(delegate(Type t) { return !t.IsAbstract && t.IsDefined(typeof(InjectableAttribute), false) && typeof(T).IsAssignableFrom(t); })
				.Select(delegate(Type t) { return (T)Activator.CreateInstance(t, true); })
				.ToArray();
		}
	}
}
