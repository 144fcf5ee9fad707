/*
 * Declares a disposable binder that links one DispatchCommand to one item object, and the delegate
 * that builds such a binder from that pair.
 */
using System;
using System.Windows.Forms;
using Indispensable.Mvc;

namespace Indispensable.Mvc.Binders
{
	public delegate IDispatchCommandBinder<TCommandID> DispatchCommandBinderFactory<TCommandID>(DispatchCommand<TCommandID> command, object item);
	
	public interface IDispatchCommandBinder<TCommandID> : IDisposable
	{
		DispatchCommand<TCommandID> Command { get; }

		object ItemAsObject { get; }

		void Update();
	}
}
