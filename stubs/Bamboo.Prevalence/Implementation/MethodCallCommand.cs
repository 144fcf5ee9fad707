// Stand-in for Bamboo.Prevalence (not on NuGet): one journaled method call of a transparent engine.
using System;
using System.Reflection;

namespace Bamboo.Prevalence.Implementation
{
	/// <summary>A method call on the prevalent system, as written to the command log.</summary>
	[Serializable]
	internal sealed class MethodCallCommand
	{
		private readonly string _methodName;
		private readonly string[] _parameterTypes;
		private readonly object[] _args;

		public MethodCallCommand(MethodBase method, object[] args)
		{
			_methodName = method.Name;
			ParameterInfo[] parameters = method.GetParameters();
			_parameterTypes = new string[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
				_parameterTypes[i] = parameters[i].ParameterType.AssemblyQualifiedName;
			_args = args;
		}

		/// <summary>Runs the call again on <paramref name="system"/>, as when the log is replayed.</summary>
		public object Execute(object system)
		{
			Type[] types = new Type[_parameterTypes.Length];
			for (int i = 0; i < types.Length; i++)
				types[i] = Type.GetType(_parameterTypes[i], true);

			MethodInfo method = system.GetType().GetMethod(_methodName,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
			if (method == null)
				throw new MissingMethodException(system.GetType().FullName, _methodName);
			return method.Invoke(system, _args);
		}
	}
}
