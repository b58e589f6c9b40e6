using Microsoft.EntityFrameworkCore;

namespace Sellerix.DAL.Repositories.Core.DbHelper
{
    /// <summary>
    /// The context a unit of work is built on. A caller's context derives from it and declares its
    /// DbSets.
    /// </summary>
    public abstract class BaseEntityContext : DbContext
    {
        protected BaseEntityContext(DbContextOptions options)
            : base(options)
        {
        }
    }
}
