/*
 * Runs a small order shop on a SQLite file and prints what each save changed. ShopUnitOfWork
 * gathers data in its hooks: TrackChangedUsers holds each changed user's added orders,
 * StoreBeforeSave collects added and deleted lines and amount changes, and StoreAfterSave prints
 * them and resets the fields. That reset lets one unit of work serve the three saves in Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sellerix.DAL.IModels;
using Sellerix.DAL.Repositories.Core.DbHelper;
using Sellerix.DAL.TrackedUnitOfWork.Core;

namespace Example
{
    /// <summary>
    /// Implementing IUserRelated gives the unit of work the UserId that ChangedUserIds and
    /// GetAddedEntities group orders by.
    /// </summary>
    public class Order : IUserRelated
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    public class AmountChange
    {
        public long OrderId { get; set; }
        /// <summary>
        /// Nullable so that null means the amount was not modified; StoreBeforeSave keeps a change
        /// only when this was set.
        /// </summary>
        public decimal? Amount { get; set; }
    }

    public class ShopContext : BaseEntityContext
    {
        public ShopContext(DbContextOptions<ShopContext> options)
            : base(options)
        {
        }

        public DbSet<Order> Orders { get; set; }
    }

    public class ShopUnitOfWork : BaseTrackedUnitOfWork
    {
        private readonly ILogger _logger;
        private readonly Dictionary<long, List<Order>> _addedByUser = new Dictionary<long, List<Order>>();
        /// <summary>
        /// Starts null and is passed back into StoreUserRelatedEntities, which appends to it, so
        /// lines from every user end up in one list.
        /// </summary>
        private List<string> _added;
        private List<string> _deleted;
        private readonly List<AmountChange> _amountChanges = new List<AmountChange>();

        public ShopUnitOfWork(ShopContext context, ILogger logger)
            : base(context)
        {
            _logger = logger;
        }

        protected override void TrackChangedUsers()
        {
            foreach (var userId in ChangedUserIds())
            {
                // The same order objects are kept, so after the save they carry their database ids
                // for StoreAfterSave to print.
                _addedByUser[userId] = GetAddedEntities<Order>(userId);
            }
        }

        protected override void StoreBeforeSave()
        {
            foreach (var userId in _addedByUser.Keys)
            {
                // Reassigning keeps the list the helper returns; with userId 1 and a book at 12
                // the line reads "user 1 added book (12)".
                _added = StoreUserRelatedEntities<Order, string>(userId, _added, EntityState.Added,
                    orders => orders.Select(o => $"user {userId} added {o.Name} ({o.Amount})"));
            }

            // Deleted orders are turned into text before the save, while their names and ids are
            // still at hand.
            _deleted = StoreChangedEntities<Order, string>(_deleted, EntityState.Deleted,
                orders => orders.Select(o => $"user {o.UserId} deleted order {o.Id} {o.Name}"));

            foreach (var entry in By<Order>(EntityState.Modified))
            {
                var change = new AmountChange { OrderId = entry.Entity.Id };
                // Writes Amount into change only if that property is marked modified on the entry;
                // otherwise change.Amount stays null.
                entry.TryTrackModifiedProperty(change, entry.Entity.Id, o => o.Amount, (c, v) => c.Amount = v, _logger);
                if (change.Amount != null)
                {
                    _amountChanges.Add(change);
                }
            }
        }

        protected override void StoreAfterSave()
        {
            // The orders from GetAddedEntities have their ids now.
            foreach (var (userId, orders) in _addedByUser.Where(p => p.Value.Count > 0))
            {
                Console.WriteLine($"user {userId} got orders {string.Join(", ", orders.Select(o => o.Id))}");
            }

            // Both lists can still be null when nothing of that state was stored, so an empty list
            // stands in for them here.
            foreach (var line in (_added ?? new List<string>()).Concat(_deleted ?? new List<string>()))
            {
                Console.WriteLine(line);
            }

            foreach (var change in _amountChanges)
            {
                Console.WriteLine($"order {change.OrderId} amount is now {change.Amount}");
            }

            // Clearing every field keeps a later save from printing this save's orders again.
            _addedByUser.Clear();
            _added = null;
            _deleted = null;
            _amountChanges.Clear();
        }
    }

    public static class Program
    {
        public static async Task Main()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "orders.db");
            var options = new DbContextOptionsBuilder<ShopContext>().UseSqlite($"Data Source={path}").Options;
            using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
            using var context = new ShopContext(options);
            // Deleting and recreating the database gives each run the same four starting orders,
            // so the printed ids and counts repeat.
            context.Database.EnsureDeleted();
            context.Database.EnsureCreated();
            var unitOfWork = new ShopUnitOfWork(context, loggerFactory.CreateLogger<ShopUnitOfWork>());

            context.Orders.AddRange(
                new Order { UserId = 1, Name = "book", Amount = 12m },
                new Order { UserId = 1, Name = "lamp", Amount = 30m },
                new Order { UserId = 2, Name = "chair", Amount = 45m },
                new Order { UserId = 2, Name = "desk", Amount = 120m });
            // Four added orders make four rows, and users 1 and 2 are each listed with two new
            // ids.
            Console.WriteLine($"first save: {unitOfWork.SaveChanges()} rows");

            var orders = context.Orders.OrderBy(o => o.Id).ToList();
            // The order with the lowest id gets a new amount, and the one at index 2 is removed,
            // so this save writes two rows.
            orders[0].Amount = 15m;
            context.Orders.Remove(orders[2]);
            Console.WriteLine($"second save: {await unitOfWork.SaveChangesAsync(CancellationToken.None)} rows");

            // Nothing is pending now, so this save reports 0 rows and prints no changes.
            Console.WriteLine($"third save: {unitOfWork.SaveChanges()} rows");
        }
    }
}
