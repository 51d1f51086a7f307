/*
 * Declares an async contract for fetching the last VersionModel, UserModel records by
 * cleactivation or by login, per-user TacheTravauxModel and AppointmentSql lists, documents, and
 * per-tache problems, photos and plans. It also covers saving taches and related records such as
 * ProbMesure entries, comments, escalades, device exceptions and history.
 */
using VELTAREX.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELTAREX.Services
{
    public interface IVELTAREXService
    {
        Task<VersionModel> GetLastVersion();
        Task<string> DownloadFileAsync(string file, string docName, bool isDocDevice, int iduser, string cleactivation);
        Task<UserModel> GetUserByCle(string cleactivation);
        Task<UserModel> GetUserByLogin(string loginuser, string cle, int choiceid);
        Task<List<TacheTravauxModel>> GetActionPbByUserId(int iduser, string cleactiv);
        Task<List<TacheTravauxModel>> GetRealizedTachesByUser(int iduser);
        Task<List<AppointmentSql>> GetActionsAnnuleesByUser(int iduser);
        Task<bool> SaveProbMesure(ProbMesureModel probmesure);
        Task<bool> SaveProbPhoto(ProbPhotoModel probphoto);
        Task<bool> SavePBDevice(PbTacheDeviceModel pbtosave);
        /// <summary>
        /// Unlike the save calls that return a bool or a string, these two return a
        /// ResponseServiceApi object.
        /// </summary>
        Task<ResponseServiceApi> SaveTacheAsync(TacheTravauxModel tache);
        Task<ResponseServiceApi> CheckIfTacheAnnulee(int idTache);
        /// <summary>
        /// SaveTachePhoto, SaveTachePlan and SaveTacheFile return strings, while the comment and
        /// escalade saves return bools.
        /// </summary>
        Task<string> SaveTachePhoto(ActionPhotoModel tachephoto);
        Task<string> SaveTachePlan(ActionPlanModel tacheplan);
        Task<bool> SaveTacheComment(ActionCommentModel tachecomment); 
        Task<bool> SaveTacheEscalade(ActionEscaladeModel tacheescalade);
        Task<string> SaveTacheFile(FichierMesureModel tachefile);
        /// <summary>
        /// Each upload takes raw bytes, a file name and the current cleActiv value and returns a
        /// string; UploadFile also takes a file type.
        /// </summary>
        Task<string> UploadPhoto(byte[] file, string filename, string curentcleActiv);
        Task<string> UploadFile(byte[] file, string filename, string curentcleActiv, string typefile);
        Task<string> UploadPhotoPlan(byte[] file, string filename, string curentcleActiv);
        /// <summary>
        /// Takes a value and unit string pair together with the user id and cleactivation.
        /// </summary>
        Task<List<DocumentModel>> GetDocumentsAsync(string value, string unit, int iduser, string cleactivation);
        Task<bool> SaveExceptionDevice(DeviceExceptionModel deviceexception);
        Task<bool> InsertHisto(HistoriqueModel historique);  
        Task <List<PbTacheModel>>GetPbByIdTaches(int idtache);
        Task<List<ActionPhotoModel>> GetPhotosByIdTaches(int idtache);
        Task<List<ActionPlanModel>> GetPlansByIdTaches(int idtache);
        Task<bool> PostHistoSynchro(HistoriqueSynchroModel historiquesynchro);
    }
}
