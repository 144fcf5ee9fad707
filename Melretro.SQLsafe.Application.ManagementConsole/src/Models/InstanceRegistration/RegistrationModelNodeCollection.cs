/*
 * Keyed collection base for child nodes that keeps the tree's links and notifications in step with
 * its contents. Inserting an item makes it depend on the owner, so the owner's removal cascades to
 * it. The collection also subscribes to the item's Removed event, so removing an item on its own
 * also takes it out of the collection. Each change is made under the collection's own lock, and
 * the owner's ChildAdded or ChildRemoved and the model's descendant events are raised after the
 * lock is released.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public abstract class RegistrationModelNodeCollection<TItem, TOwner, TKey> : KeyedCollection<TKey, TItem>
        where TItem : RegistrationModelNode
        where TOwner : RegistrationModelNode
    {
        private readonly object sync;
        private readonly RegistrationModel model;
        private readonly RegistrationModelNodeParent owner;

        protected RegistrationModelNodeCollection(RegistrationModelNodeParent owner)
            : this(owner, EqualityComparer<TKey>.Default)
        { }

        protected RegistrationModelNodeCollection(RegistrationModelNodeParent owner, IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
            ArgumentHelper.AssertNotNull(owner, "owner");
            // The model is captured once from the owner at construction.
            this.model = owner.Model;
            this.owner = owner;
            this.sync = new object();
        }

        /// <summary>
        /// Snapshots and detaches every item while locked, then clears. It notifies for each
        /// removed item outside the lock, so handlers do not run while the lock is held.
        /// </summary>
        protected override void ClearItems()
        {
            var nodes = new List<RegistrationModelNode>(this.Count);
            RegistrationModelNode node;
            lock (this.sync)
            {
                foreach (RegistrationModelNode registrationModelNode in this)
                {
                    node = registrationModelNode;
                    nodes.Add(node);
                    node.Removed -= new System.EventHandler<System.EventArgs>(Item_Removed);
                    node.RemoveDependency(this.owner);
                }
                base.ClearItems();
            }
            foreach (RegistrationModelNode registrationModelNode in nodes)
            {
                node = registrationModelNode;
                this.owner.OnChildRemoved(node);
                this.model.OnDescendantRemoved(node);
            }
        }

        /// <summary>
        /// After insertion, removing the owner later triggers the item's removal, and the item's
        /// own Remove ends in Item_Removed taking it out of this collection.
        /// </summary>
        protected override void InsertItem(int index, TItem item)
        {
            lock (this.sync)
            {
                base.InsertItem(index, item);
                item.AddDependency(this.owner);
                item.Removed += new System.EventHandler<System.EventArgs>(Item_Removed);
            }
            this.owner.OnChildAdded(item);
            this.model.OnDescendantAdded(item);
        }

        /// <summary>
        /// Unhooks the removed node's handlers so it no longer reacts to the owner or affects this
        /// collection, then notifies.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            TItem node;
            lock (this.sync)
            {
                node = this[index];
                base.RemoveItem(index);
                node.Removed -= new System.EventHandler<System.EventArgs>(Item_Removed);
                node.RemoveDependency(this.owner);
            }
            if (node != null)
            {
                this.owner.OnChildRemoved(node);
                this.model.OnDescendantRemoved(node);
            }
        }

        /// <summary>
        /// Replacing an item notifies removal of the old node before addition of the new one.
        /// </summary>
        protected override void SetItem(int index, TItem item)
        {
            TItem node;
            lock (this.sync)
            {
                node = this[index];
                node.Removed -= new System.EventHandler<System.EventArgs>(Item_Removed);
                node.RemoveDependency(this.owner);
                base.SetItem(index, item);
                item.AddDependency(this.owner);
                item.Removed += new System.EventHandler<System.EventArgs>(Item_Removed);
            }
            if (node != null)
            {
                this.owner.OnChildRemoved(node);
                this.model.OnDescendantRemoved(node);
            }
            this.owner.OnChildAdded(item);
            this.model.OnDescendantAdded(item);
        }

        /// <summary>
        /// Runs when an item's Remove raises Removed and turns that into a removal from this
        /// collection. RemoveItem then raises the child and descendant removal events.
        /// </summary>
        private void Item_Removed(object sender, System.EventArgs e)
        {
            Remove((TItem)sender);
        }

        /// <summary>
        /// Both copies are taken under the lock, so the result is a stable snapshot that later
        /// changes do not affect.
        /// </summary>
        public TItem[] ToArray()
        {
            TItem[] objectArray;
            lock (this.sync)
            {
                objectArray = new TItem[Count];
                for (int i = 0; i < Items.Count; i++)
                {
                    objectArray[i] = this.Items[i];
                }
            }
            return objectArray;
        }

        public IList<TItem> ToList()
        {
            IList<TItem> list;
            lock (this.sync)
            {
                list = new List<TItem>(this);
            }
            return list;
        }
    }
}
