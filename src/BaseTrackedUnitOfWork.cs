/*
 * Wraps an entity context so that each save with pending changes runs subclass hooks around it:
 * TrackChangedUsers, StoreBeforeSave, the context save, then StoreAfterSave, in that order. With
 * nothing pending, only the context save runs. Protected helpers filter change-tracker entries by
 * state, and optionally by user id. They pass those entries to the StoreEntities extensions, which
 * convert them and append them to a result list. ChangedUserIds gathers the user ids behind all
 * pending user-related entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Sellerix.DAL.IModels;
using Sellerix.DAL.Repositories.Core.DbHelper;

namespace Sellerix.DAL.TrackedUnitOfWork.Core
{
    public abstract class BaseTrackedUnitOfWork
    {
        private readonly BaseEntityContext _context;

        protected BaseTrackedUnitOfWork(BaseEntityContext context)
        {
            _context = context;
        }

        public int SaveChanges()
        {
            // When nothing is pending, all three hooks are skipped and the count from the context
            // save is returned as is.
            if (!HasChanges())
            {
                return _context.SaveChanges();
            }

            TrackChangedUsers();

            StoreBeforeSave();

            var result = _context.SaveChanges();

            // After the context save the saved entries no longer keep their pending states, so a
            // state filter such as By with EntityState.Added stops matching them; anything that
            // needs pending states must be gathered in StoreBeforeSave.
            StoreAfterSave();

            return result;
        }

        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            if (!HasChanges())
            {
                return await _context.SaveChangesAsync(cancellationToken);
            }

            TrackChangedUsers();

            StoreBeforeSave();

            var result = await _context.SaveChangesAsync(cancellationToken);

            StoreAfterSave();

            return result;
        }

        protected abstract void TrackChangedUsers();
        protected abstract void StoreBeforeSave();
        protected abstract void StoreAfterSave();

        /// <summary>
        /// Converts the TSource entries in the given state and appends them to changedProp. If no
        /// entry matches, changedProp comes back unchanged, even when it is null.
        /// </summary>
        protected List<TResult> StoreChangedEntities<TSource, TResult>(
            List<TResult> changedProp,
            EntityState state,
            System.Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor)
            where TSource : class
        {
            return this.By<TSource>(state).StoreEntities(changedProp, convertor);
        }

        protected List<TResult> StoreUserRelatedEntities<TSource, TResult>(
            long userId,
            List<TResult> changedProp,
            EntityState state,
            System.Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor)
            where TSource : class, IUserRelated
        {
            return this.ByUser<TSource>(userId, state)
                .StoreEntities(changedProp, convertor);
        }

        /// <summary>
        /// Все вставленные объекты T конкретного пользователя.
        /// </summary>
        protected List<T> GetAddedEntities<T>(long userId)
            where T : class, IUserRelated
        {
            return ByUser<T>(userId, EntityState.Added)
                .Select(x => x.Entity)
                .ToList();
        }

        // выборка по изменению свойств у всех записей определенного пользователя.
        protected IEnumerable<EntityEntry<T>> ByUser<T>(long userId, EntityState state)
            where T : class, IUserRelated
        {
            return By<T>(state)
                .Where(e => e.Entity.UserId == userId);
        }

        // выборка по изменению свойств у всех записей про всех пользователей.
        protected IEnumerable<EntityEntry<T>> By<T>(EntityState state)
            where T : class
        {
            // The state filter is lazy, so it runs when the result is enumerated; enumerating the
            // same result before and after a save can give different entries.
            return _context.ChangeTracker.Entries<T>()
                .Where(e => e.State == state);
        }

        protected bool HasChanges()
        {
            return _context.ChangeTracker.HasChanges();
        }

        /// <summary>
        /// Gives useful results only before a save, while the changed entries are still pending.
        /// </summary>
        public HashSet<long> ChangedUserIds()
        {
            var userIds = new HashSet<long>();

            // Entries in every state but Unchanged count, and the set drops duplicate ids.
            foreach (var e in _context.ChangeTracker.Entries())
            {
                if (e.State != EntityState.Unchanged && e.Entity is IUserRelated userRelated)
                {
                    userIds.Add(userRelated.UserId);
                }
            }

            return userIds;
        }
    }
}
