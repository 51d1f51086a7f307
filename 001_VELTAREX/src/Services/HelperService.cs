/*
 * Implements IHelperService with an empty constructor and no other behaviour.
 */
namespace VELTAREX.Services
{
    public class HelperService : IHelperService
    {
        public HelperService()
        {
        }
    }
}
