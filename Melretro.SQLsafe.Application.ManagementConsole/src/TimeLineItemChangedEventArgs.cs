using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  /// <summary>
  /// Object of the event arguments for the <see cref="TimeLineItem"/> changed event.
  /// </summary>
  public sealed class TimeLineItemChangedEventArgs : EventArgs
  {
    /// <summary>
    /// The <see cref="TimeLineItem"/> of the changed event.
    /// </summary>
    private readonly TimeLineItem item;

    /// <summary>
    /// Gets the <see cref="TimeLineItem"/> of the changed event.
    /// </summary>
    /// <value>The <see cref="TimeLineItem"/>.</value>
    public TimeLineItem Item
    {
      get
      {
        return item;
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLineItemChangedEventArgs"/> class.
    /// </summary>
    /// <param name="item">The <see cref="TimeLineItem"/>.</param>
    public TimeLineItemChangedEventArgs(TimeLineItem item)
    {
      // The item is held as given, so a handler that changes it changes the item everywhere else
      // it is referenced; null is accepted and not checked.
      this.item = item;
    }
  }
}
