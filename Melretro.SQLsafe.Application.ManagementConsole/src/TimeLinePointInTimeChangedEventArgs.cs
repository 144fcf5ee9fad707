using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  /// <summary>
  /// Object of the event arguments for the <see cref="DateTime"/> changed event.
  /// </summary>
  public sealed class TimeLinePointInTimeChangedEventArgs : EventArgs
  {
    /// <summary>
    /// The <see cref="DateTime"/> that has changed.
    /// </summary>
    private readonly DateTime pointInTime ;
    /// <summary>
    /// Not readonly, unlike the point in time: a handler may attach or replace the item after the
    /// event is raised.
    /// </summary>
    private TimeLineItem item ;

    /// <summary>
    /// Gets the <see cref="DateTime"/>.
    /// </summary>
    /// <value>The <see cref="DateTime"/>.</value>
    public DateTime PointInTime
    {
      get
      {
        return pointInTime ;
      }
    }

    /// <summary>
    /// Gets or sets the item.
    /// </summary>
    /// <value>The item.</value>
    public TimeLineItem Item
    {
      get
      {
        return item ;
      }

      set
      {
        // Null is allowed here and is also the value when the one-argument constructor was used,
        // so readers of Item must expect null.
        item = value ;
      }
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLinePointInTimeChangedEventArgs"/> class.
    /// </summary>
    /// <param name="pointInTime">The <see cref="DateTime"/> that has changed.</param>
    public TimeLinePointInTimeChangedEventArgs(DateTime pointInTime)
      : this( pointInTime, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLinePointInTimeChangedEventArgs"/> class.
    /// </summary>
    /// <param name="pointInTime">The point in time.</param>
    /// <param name="item">The item.</param>
    public TimeLinePointInTimeChangedEventArgs(DateTime pointInTime, TimeLineItem item)
    {
      // Stored as passed, with its DateTimeKind unchanged; no rounding to any backup boundary is
      // done.
      this.pointInTime = pointInTime ;
      this.item = item ;
    }
  }
}
