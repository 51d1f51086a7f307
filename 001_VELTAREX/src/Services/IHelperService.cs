namespace VELTAREX.Services
{
    /// <summary>
    /// Contract of HelperService; it has no members yet.
    /// </summary>
    public interface IHelperService
    {
    }
}
