/*
 * Empty model with only a parameterless constructor, so it holds no data.
 */
namespace VELTAREX.Models
{
    public class ChoicesModel
    {
        public ChoicesModel()
        {

        }
    }
}
