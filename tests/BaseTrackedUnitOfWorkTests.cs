/*
 * Tests the tracked unit of work against an in-memory SQLite database. ItemContext writes "save"
 * into Calls on both save paths, and ItemUnitOfWork writes its hook names into the same list, so
 * one list shows the order of hooks and save. ItemUnitOfWork also exposes the protected store
 * helpers through Store and counts how often the converter runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Sellerix.DAL.IModels;
using Sellerix.DAL.Repositories.Core.DbHelper;
using Sellerix.DAL.TrackedUnitOfWork.Core;
using Xunit;

namespace TrackedUnitOfWork.Tests
{
    public class Item : IUserRelated
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        /// <summary>
        /// Makes the Name column non-nullable, so an item with a null name fails at the database
        /// with a DbUpdateException.
        /// </summary>
        [Required]
        public string Name { get; set; }
        public int Amount { get; set; }
    }

    /// <summary>
    /// Does not implement IUserRelated, so adding one must not add a user id to ChangedUserIds.
    /// </summary>
    public class Note
    {
        public long Id { get; set; }
    }

    public class ItemContext : BaseEntityContext
    {
        public ItemContext(DbContextOptions<ItemContext> options)
            : base(options)
        {
        }

        public List<string> Calls { get; } = new List<string>();
        public DbSet<Item> Items { get; set; }
        public DbSet<Note> Notes { get; set; }

        /// <summary>
        /// The parameterless SaveChanges of DbContext calls this overload, so saves through the
        /// unit of work and directly on the context are both recorded.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            Calls.Add("save");
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken)
        {
            Calls.Add("save");
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
    }

    public class ItemUnitOfWork : BaseTrackedUnitOfWork
    {
        private readonly ItemContext _context;

        public ItemUnitOfWork(ItemContext context)
            : base(context)
        {
            _context = context;
        }

        public Dictionary<long, List<Item>> Added { get; } = new Dictionary<long, List<Item>>();
        public int ConvertorCalls { get; private set; }

        public List<string> Store(List<string> list, EntityState state, long? userId = null)
        {
            // A null userId takes the matching items of every user; otherwise only that user's
            // items.
            return userId == null
                ? StoreChangedEntities<Item, string>(list, state, Names)
                : StoreUserRelatedEntities<Item, string>(userId.Value, list, state, Names);
        }

        protected override void TrackChangedUsers()
        {
            _context.Calls.Add("track");
            foreach (var userId in ChangedUserIds())
            {
                Added[userId] = GetAddedEntities<Item>(userId);
            }
        }

        protected override void StoreBeforeSave()
        {
            _context.Calls.Add("before");
        }

        protected override void StoreAfterSave()
        {
            _context.Calls.Add("after");
        }

        private IEnumerable<string> Names(IEnumerable<Item> items)
        {
            // Counted so a test can show that the converter is skipped when no entity matches.
            ConvertorCalls++;
            return items.Select(i => i.Name);
        }
    }

    public class BaseTrackedUnitOfWorkTests : IDisposable
    {
        private static readonly string[] _hookOrder = { "track", "before", "save", "after" };
        /// <summary>
        /// An in-memory SQLite database exists only while its connection is open, so the connection
        /// is opened in the constructor, shared with the context and disposed last.
        /// </summary>
        private readonly SqliteConnection _connection = new SqliteConnection("DataSource=:memory:");
        private readonly ItemContext _context;
        private readonly ItemUnitOfWork _unitOfWork;

        public BaseTrackedUnitOfWorkTests()
        {
            _connection.Open();
            _context = new ItemContext(new DbContextOptionsBuilder<ItemContext>().UseSqlite(_connection).Options);
            _context.Database.EnsureCreated();
            _unitOfWork = new ItemUnitOfWork(_context);
        }

        public void Dispose()
        {
            _context.Dispose();
            _connection.Dispose();
        }

        private Item Add(long userId, string name, int amount = 0)
        {
            var item = new Item { UserId = userId, Name = name, Amount = amount };
            _context.Items.Add(item);
            return item;
        }

        [Fact]
        public void SaveChanges_RunsHooksAroundSave_AndSkipsThemWithoutChanges()
        {
            Add(1, "a");
            Add(2, "b");

            Assert.Equal(2, _unitOfWork.SaveChanges());
            Assert.Equal(_hookOrder, _context.Calls);

            _context.Calls.Clear();
            // With nothing pending the context still saves, but no hook runs, so Calls holds only
            // "save".
            Assert.Equal(0, _unitOfWork.SaveChanges());
            Assert.Equal(new[] { "save" }, _context.Calls);
        }

        [Fact]
        public async Task SaveChangesAsync_RunsHooksAroundSave_AndSkipsThemWithoutChanges()
        {
            Add(1, "a");

            Assert.Equal(1, await _unitOfWork.SaveChangesAsync(CancellationToken.None));
            Assert.Equal(_hookOrder, _context.Calls);

            _context.Calls.Clear();
            Assert.Equal(0, await _unitOfWork.SaveChangesAsync(CancellationToken.None));
            Assert.Equal(new[] { "save" }, _context.Calls);
        }

        [Fact]
        public async Task FailingSave_Throws_AndSkipsStoreAfterSave()
        {
            // The null name breaks the database constraint, and the item stays added, so both the
            // sync and async save below fail.
            Add(1, null);

            Assert.Throws<DbUpdateException>(() => _unitOfWork.SaveChanges());
            await Assert.ThrowsAsync<DbUpdateException>(() => _unitOfWork.SaveChangesAsync(CancellationToken.None));
            // A failed save must not reach StoreAfterSave.
            Assert.DoesNotContain("after", _context.Calls);
        }

        [Fact]
        public void ChangedUserIds_HoldsEachChangedUserOnce_UnchangedLeftOut()
        {
            Add(1, "a");
            // Saving user 1's item leaves it unchanged, so user 1 is left out; user 2 has two
            // added items but is listed once.
            _context.SaveChanges();
            Add(2, "b");
            Add(2, "c");
            _context.Notes.Add(new Note { Id = 7 });

            Assert.Equal(new HashSet<long> { 2 }, _unitOfWork.ChangedUserIds());
        }

        [Fact]
        public void StoreEntities_TakesOnlyTheAskedStateAndUser()
        {
            var saved = Add(1, "saved");
            _context.SaveChanges();
            // The saved item is now deleted while "a" and "b" are added, so each call below picks
            // its items by state and user.
            _context.Items.Remove(saved);
            Add(1, "a");
            Add(2, "b");

            Assert.Equal(new[] { "a", "b" }, _unitOfWork.Store(null, EntityState.Added));
            Assert.Equal(new[] { "b" }, _unitOfWork.Store(null, EntityState.Added, 2));

            var existing = new List<string> { "x" };
            Assert.Same(existing, _unitOfWork.Store(existing, EntityState.Deleted, 1));
            // The helper appends to the passed list and returns that same list.
            Assert.Equal(new[] { "x", "saved" }, existing);

            var calls = _unitOfWork.ConvertorCalls;
            // No item is modified, so a null list comes back null, and the converter count below
            // shows it never ran for these two calls.
            Assert.Null(_unitOfWork.Store(null, EntityState.Modified));
            Assert.Same(existing, _unitOfWork.Store(existing, EntityState.Deleted, 2));
            Assert.Equal(calls, _unitOfWork.ConvertorCalls);
        }

        [Fact]
        public void GetAddedEntities_KeepsTheUsersAddedEntitiesAfterSave()
        {
            var saved = Add(1, "saved");
            _context.SaveChanges();
            // The modified item must not appear in Added, which keeps only items added before the
            // save, per user.
            saved.Amount = 5;
            var a = Add(1, "a");
            var b = Add(2, "b");

            _unitOfWork.SaveChanges();

            Assert.Equal(new[] { a }, _unitOfWork.Added[1]);
            Assert.Equal(new[] { b }, _unitOfWork.Added[2]);
        }

        [Fact]
        public void TryTrackModifiedProperty_CopiesAndLogsOnlyModifiedValues()
        {
            var item = Add(1, "a", 3);
            _context.SaveChanges();
            var logger = new FakeLogger();
            var change = new Item();

            // Name was not modified, so nothing is copied and nothing is logged.
            _context.Entry(item).TryTrackModifiedProperty(change, item.Id, i => i.Name, (c, v) => c.Name = v, logger);
            Assert.Null(change.Name);
            Assert.Equal(0, logger.Collector.Count);

            item.Amount = 5;
            // Detecting changes marks Amount modified before the entry is read; the change from 3
            // to 5 is copied and logged as Information with "new=5, added=1".
            _context.ChangeTracker.DetectChanges();
            _context.Entry(item).TryTrackModifiedProperty(change, item.Id, i => i.Amount, (c, v) => c.Amount = v, logger);

            Assert.Equal(5, change.Amount);
            var record = Assert.Single(logger.Collector.GetSnapshot());
            Assert.Equal(LogLevel.Information, record.Level);
            Assert.Contains("new=5, added=1", record.Message);

            // Presetting "a" lets the null assertion prove that the modified null value was copied
            // over it.
            change.Name = "a";
            item.Name = null;
            _context.ChangeTracker.DetectChanges();
            _context.Entry(item).TryTrackModifiedProperty(change, item.Id, i => i.Name, (c, v) => c.Name = v, logger);

            Assert.Null(change.Name);
            Assert.Contains("added=-1", logger.LatestRecord.Message);
        }
    }
}
