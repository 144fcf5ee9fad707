using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  /// <summary>
  /// Time line item.
  /// </summary>
  public class TimeLineItem
  {
    #region Fields

    /// <summary>
    /// Shared by every instance; the first item built gets id 1, the next 2, and so on, across all
    /// threads.
    /// </summary>
    private static int idCounter;

    private readonly int id;
    private Guid backupSetGuid;
    private int backupSetIndex;
    private BackupType backupType;
    private DateTime start;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the id.
    /// </summary>
    /// <value>The id.</value>
    public int Id
    {
      get
      {
        return id;
      }
    }

    /// <summary>
    /// Gets or sets the backup set guid.
    /// </summary>
    /// <value>The backup set guid.</value>
    public Guid BackupSetGuid
    {
      get
      {
        return backupSetGuid ;
      }
      set
      {
        backupSetGuid = value ;
      }
    }

    /// <summary>
    /// Gets or sets the index of the backup set.
    /// </summary>
    /// <value>The index of the backup set.</value>
    public int BackupSetIndex
    {
      get
      {
        return backupSetIndex;
      }
      set
      {
        backupSetIndex = value;
      }
    }

    /// <summary>
    /// Gets or sets the type of the backup.
    /// </summary>
    /// <value>The type of the backup.</value>
    public BackupType BackupType
    {
      get
      {
        return backupType;
      }
      set
      {
        backupType = value;
      }
    }

    /// <summary>
    /// Gets or sets the start.
    /// </summary>
    /// <value>The start.</value>
    public DateTime Start
    {
      get
      {
        return start;
      }
      set
      {
        start = value;
      }
    }

    /// <summary>
    /// SqlDecimal is used because log sequence numbers can exceed the range of long;
    /// SqlDecimal.MinValue marks an item built without an LSN range.
    /// </summary>
    private System.Data.SqlTypes.SqlDecimal firstLsn;

    /// <summary>
    /// Keeps the name FirsLsn as it stands; callers bind to this exact spelling.
    /// </summary>
    public System.Data.SqlTypes.SqlDecimal FirsLsn
    {
        get { return firstLsn; }
        set { firstLsn = value; }
    }

    private System.Data.SqlTypes.SqlDecimal lastLsn;

    public System.Data.SqlTypes.SqlDecimal LastLsn
    {
        get { return lastLsn; }
        set { lastLsn = value; }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLineItem"/> class.
    /// </summary>
    public TimeLineItem()
      : this( BackupType.Full, DateTime.Now )
    {
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLineItem"/> class.
    /// </summary>
    /// <param name="backupType">The backup type.</param>
    /// <param name="start">The start.</param>
    public TimeLineItem( BackupType backupType, DateTime start )
      : this( backupType, start, System.Data.SqlTypes.SqlDecimal.MinValue, System.Data.SqlTypes.SqlDecimal.MinValue )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeLineItem"/> class.
    /// </summary>
    /// <param name="backupType"></param>
    /// <param name="start"></param>
    /// <param name="firstLsn"></param>
    /// <param name="lastLsn"></param>
    public TimeLineItem(BackupType backupType, DateTime start, System.Data.SqlTypes.SqlDecimal firstLsn, System.Data.SqlTypes.SqlDecimal lastLsn)
    {
        this.backupType = backupType;
        this.start = start;
        this.firstLsn = firstLsn;
        this.lastLsn = lastLsn;
        // Interlocked.Increment makes the id unique even when items are created on several
        // threads; a plain ++ could hand two items the same id. The id is fixed here and never
        // changes afterwards.
        id = System.Threading.Interlocked.Increment(ref idCounter);
    }

    /// <summary>
    /// Initializes the <see cref="TimeLineItem"/> class.
    /// </summary>
    static TimeLineItem()
    {
      // Runs once before the first instance is built; ids therefore restart at 1 only when the
      // application domain restarts.
      idCounter = 0;
    }

    #endregion
  }
}
