/*
 * Declares two async pickers, one for txt files and one for sor files, each returning a MediaFile
 * list.
 */
using VELTAREX.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELTAREX.Services
{
    public interface IMultiMediaPickerService
    {
        Task<IList<MediaFile>> PickTxtFilesAsync();
        Task<IList<MediaFile>> PickSorFilesAsync();
    }
}
