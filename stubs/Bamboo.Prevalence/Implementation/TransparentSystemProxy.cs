// Stand-in for Bamboo.Prevalence (not on NuGet): the proxy that a transparent engine hands out as its system.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Bamboo.Prevalence.Implementation
{
	/// <summary>
	/// Routes every call on the prevalent system through the engine, which writes it to the command log
	/// (unless the method is marked PassThrough) before it runs on the real object.
	/// It answers type checks itself (IRemotingTypeInfo): without that, Mono's "as" and "is" fail on
	/// the proxy.
	/// </summary>
	internal sealed class TransparentSystemProxy : RealProxy, IRemotingTypeInfo
	{
		private readonly PrevalenceEngine _engine;
		private readonly Type _systemType;

		public TransparentSystemProxy(PrevalenceEngine engine, Type systemType) : base(systemType)
		{
			_engine = engine;
			_systemType = systemType;
		}

		public string TypeName
		{
			get { return _systemType.AssemblyQualifiedName; }
			set { }
		}

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType.IsAssignableFrom(_systemType);
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			object[] args = call.Args;
			try
			{
				object result = _engine.ExecuteCall(call.MethodBase, args);
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException e)
			{
				return new ReturnMessage(e.InnerException ?? e, call);
			}
			catch (Exception e)
			{
				return new ReturnMessage(e, call);
			}
		}
	}
}
