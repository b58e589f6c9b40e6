namespace Sellerix.DAL.IModels
{
    /// <summary>
    /// An entity that belongs to one user.
    /// </summary>
    public interface IUserRelated
    {
        long UserId { get; }
    }
}
