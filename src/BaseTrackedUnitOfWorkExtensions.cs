using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace Sellerix.DAL.TrackedUnitOfWork.Core
{
    public static class BaseTrackedUnitOfWorkExtensions
    {
        /// <summary>
        /// Если свойство изменилось, то передаём его новое значение в changedDTO.
        /// </summary>
        public static void TryTrackModifiedProperty<T, TId, TPropertyType, TChangedDTO>(
            this EntityEntry<T> dbEntityEntry,
            TChangedDTO changedDTO,
            TId id,
            Expression<Func<T, TPropertyType>> propertyExpression,
            Action<TChangedDTO, TPropertyType> changedPropertyExpression,
            ILogger logger)
            where T : class
            where TPropertyType : IComparable
        {
            var property = dbEntityEntry.Property(propertyExpression);
            // Only modified properties are copied into changedDTO. Unchanged ones leave it
            // untouched.
            if (property.IsModified)
            {
                var newPropertyValue = property.CurrentValue;

                changedPropertyExpression(changedDTO, newPropertyValue);

                if (logger.IsEnabled(LogLevel.Information))
                {
                    // The original value is read only when the message will actually be written.
                    var oldPropertyValue = property.OriginalValue;
                    // "added" is the new value compared to the old one. It is positive when the
                    // new value is larger (new 5 over old 3), zero when equal and negative when
                    // smaller. A null value counts as smaller than any other.
                    logger.LogInformation("Tracked entry: {0}, id={1}, change property '{2}': new={3}, added={4}",
                        typeof(T),
                        id, property.Metadata.Name, newPropertyValue, Comparer<TPropertyType>.Default.Compare(newPropertyValue, oldPropertyValue));
                }
            }
        }

        /// <summary>
        /// Выбираем указанные сущности и конвертируем их в результат.
        /// </summary>
        public static List<TResult> StoreEntities<TSource, TResult>(
            this IEnumerable<EntityEntry<TSource>> entries,
            List<TResult> changeProperties,
            Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor)
            where TSource : class
        {
            // The projection is lazy. The entries are enumerated once, when the overload below
            // materializes them.
            return entries
                .Select(source => source.Entity)
                .StoreEntities(
                    changeProperties,
                    convertor);
        }

        /// <summary>
        /// Если сущности есть, то добавляем результат их конвертации в changeProperties.
        /// </summary>
        public static List<TResult> StoreEntities<TSource, TResult>(
            this IEnumerable<TSource> addedEntities,
            List<TResult> changeProperties,
            Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor)
            where TSource : class
        {
            // Materialized once, so Any and the convertor do not enumerate the source twice.
            var entities = addedEntities as TSource[] ?? addedEntities.ToArray();

            // With no entities the convertor is not called, and changeProperties comes back as
            // passed, null included.
            if (!entities.Any())
            {
                return changeProperties;
            }

            var convertedItems = convertor(entities);

            // A null list is replaced by a new one, so null plus two converted items gives a new
            // two-item list.
            if (changeProperties == null)
            {
                changeProperties = new List<TResult>(convertedItems);
            }
            else
            {
                changeProperties.AddRange(convertedItems);
            }

            return changeProperties;
        }
    }
}
