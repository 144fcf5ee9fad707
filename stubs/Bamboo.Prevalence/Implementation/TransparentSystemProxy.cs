// Stand-in for Bamboo.Prevalence (not on NuGet): the proxy that a transparent engine hands out as its system.
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Bamboo.Prevalence.Implementation
{
	/// <summary>
	/// Routes every call on the prevalent system through the engine, which writes it to the command log
	/// (unless the method is marked PassThrough) before it runs on the real object.
	/// </summary>
	internal sealed class TransparentSystemProxy : RealProxy
	{
		private readonly PrevalenceEngine _engine;

		public TransparentSystemProxy(PrevalenceEngine engine, Type systemType) : base(systemType)
		{
			_engine = engine;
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
