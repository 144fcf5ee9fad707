/*
 * Base types for nodes in the registration tree. Each node knows its parent and reaches the model
 * through it. It raises a before-change event that handlers can veto and an after-change event
 * that is also forwarded to the model, and it can batch changes with BeginUpdate and EndUpdate.
 * Removal runs in two steps, BeforeRemoved then Removed. AddDependency lets one node remove itself
 * when another is about to be removed, which is how collections cascade removal from a parent to
 * its children. The parent subclass adds ChildAdded and ChildRemoved events.
 */
using System;
using System.ComponentModel;
using Indispensable;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public abstract class RegistrationModelNode : IComparable
    {
        private readonly RegistrationModelNodeParent parentNode;
        private volatile int suspendCount;

        protected abstract void BuildTextProperty(out string text);

        protected RegistrationModelNode(RegistrationModelNodeParent parentNode)
        {
            this.parentNode = parentNode;
            this.suspendCount = 0;
        }

        public RegistrationModelNodeParent ParentNode
        {
            get { return this.parentNode; }
        }

        /// <summary>
        /// Built on every read through BuildTextProperty, so it reflects current state; CompareTo
        /// also sorts on it.
        /// </summary>
        public virtual string Text
        {
            get
            {
                this.BuildTextProperty(out string text);
                return text;
            }
        }

        /// <summary>
        /// Resolved through the parent chain on each read rather than stored.
        /// </summary>
        public virtual RegistrationModel Model
        {
            get { return this.parentNode.Model; }
        }

        public event EventHandler<BeforePropertyChangeEventArgs> BeforeChanged;

        /// <summary>
        /// Returns the arguments after all handlers have run so the caller can read Cancel. With no
        /// handlers, the arguments come back as created.
        /// </summary>
        protected internal BeforePropertyChangeEventArgs OnBeforeChanged(string propertyName,
                                                                         object value,
                                                                         object newValue)
        {
            BeforePropertyChangeEventArgs e = new BeforePropertyChangeEventArgs(propertyName, value, newValue);
            if (this.BeforeChanged != null)
            {
                this.BeforeChanged(this, e);
            }
            return e;
        }

        public event EventHandler<PropertyChangedEventArgs> Changed;

        /// <summary>
        /// Does nothing while an update is open. Otherwise the model is told first and the node's
        /// own Changed handlers second.
        /// </summary>
        protected internal void OnChanged(string propertyName)
        {
            if (this.suspendCount == 0)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.Model.OnDescendantChanged(this, e);
                if (this.Changed != null)
                {
                    this.Changed(this, e);
                }
            }
        }

        public event EventHandler<EventArgs> BeforeRemoved;

        protected internal void OnBeforeRemoved()
        {
            if (this.BeforeRemoved != null)
            {
                this.BeforeRemoved(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> Removed;

        protected internal void OnRemoved()
        {
            if (this.Removed != null)
            {
                this.Removed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Wired by AddDependency: when the node this one depends on starts its removal, this node
        /// removes itself first.
        /// </summary>
        private void Node_BeforeRemoved(object sender, EventArgs e)
        {
            this.Remove();
        }

        /// <summary>
        /// Calls nest. After two BeginUpdate calls, the first EndUpdate(true) only lowers the count
        /// to 1; the second reaches zero and raises one Changed with property name "*".
        /// </summary>
        public void BeginUpdate()
        {
            this.suspendCount++;
        }

        /// <summary>
        /// The count never goes below zero, so an EndUpdate without a matching BeginUpdate still
        /// raises "*" when changed is true. Changes made while suspended raise nothing on their
        /// own, so pass true to report them.
        /// </summary>
        public void EndUpdate(bool changed)
        {
            if (this.suspendCount > 0)
            {
                this.suspendCount--;
            }
            if (this.suspendCount == 0)
            {
                if (changed)
                {
                    this.OnChanged("*");
                }
            }
        }

        /// <summary>
        /// BeforeRemoved runs first so dependent nodes remove themselves; Removed then lets the
        /// containing collection drop this node.
        /// </summary>
        public void Remove()
        {
            this.OnBeforeRemoved();
            this.OnRemoved();
        }

        /// <summary>
        /// Subscribes this node to the given node's BeforeRemoved. Undoing it needs
        /// RemoveDependency with the same node, which works because delegates to the same method
        /// and target compare equal.
        /// </summary>
        protected internal void AddDependency(RegistrationModelNode node)
        {
            node.BeforeRemoved += new EventHandler<EventArgs>(this.Node_BeforeRemoved);
        }

        protected internal void RemoveDependency(RegistrationModelNode node)
        {
            node.BeforeRemoved -= new EventHandler<EventArgs>(this.Node_BeforeRemoved);
        }

        /// <summary>
        /// Orders nodes by their Text using the string's culture-sensitive CompareTo. A null or
        /// non-node argument throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is RegistrationModelNode)
            {
                return this.Text.CompareTo(((RegistrationModelNode)obj).Text);
            }
            throw new ArgumentException("obj is not the same type as this instance.");
        }
    }

    public abstract class RegistrationModelNodeParent : RegistrationModelNode
    {
        /// <summary>
        /// Event delegates are held in fields marked NonSerialized so serializing a node does not
        /// carry its subscribers.
        /// </summary>
        [NonSerialized]
        private EventHandler<RegistrationModelNodeEventArgs> childAdded;

        [NonSerialized]
        private EventHandler<RegistrationModelNodeEventArgs> childRemoved;

        public RegistrationModelNodeParent(RegistrationModelNodeParent parentNode)
            : base(parentNode)
        { }

        public event EventHandler<RegistrationModelNodeEventArgs> ChildAdded
        {
            add { this.childAdded += value; }
            remove { this.childAdded -= value; }
        }

        protected internal virtual void OnChildAdded(RegistrationModelNode node)
        {
            if (this.childAdded != null)
            {
                this.childAdded(this, new RegistrationModelNodeEventArgs(node));
            }
        }

        public event EventHandler<RegistrationModelNodeEventArgs> ChildRemoved
        {
            add { this.childRemoved += value; }
            remove { this.childRemoved -= value; }
        }

        protected internal virtual void OnChildRemoved(RegistrationModelNode node)
        {
            if (this.childRemoved != null)
            {
                this.childRemoved(this, new RegistrationModelNodeEventArgs(node));
            }
        }
    }
}
