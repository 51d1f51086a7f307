/*
 * Backs a screen listing documents for the current task and lets the user download and open them.
 * A "DocumentDataLoaded" message carries a ListDocumentsModel into Init, which flattens project
 * documents, photos and plans into DataFiles with alternating row colours and per-group counts.
 * Downloading runs in three steps: DownloadCommandAsync checks storage permission and asks for
 * confirmation, DownloadAsync fetches the file through the service, and ShowFileAsync hands it to
 * the platform downloader. Each failure is saved as a DeviceExceptionModel through the injected
 * repository before an error popup is shown.
 */
using VELTAREX.Exceptions;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
	public class DocumentsListViewModel : BaseViewModel
	{

		string _titleinfo;
		/// <summary>
		/// Bound title of the screen; Init sets it from the current task's Title each time a
		/// document list arrives.
		/// </summary>
		public string TitleInfo
		{
			get => _titleinfo; set
			{
				_titleinfo = value;
				OnPropertyChanged("TitleInfo");
			}
		}

		ObservableCollection<DocumentModel> dataFiles;
		/// <summary>
		/// Replacing the whole collection raises the change notification, so Init's fresh list is
		/// what the bound view displays.
		/// </summary>
		public ObservableCollection<DocumentModel> DataFiles
		{
			get => dataFiles; set
			{
				dataFiles = value;
				OnPropertyChanged("DataFiles");
			}
		}
		public System.Windows.Input.ICommand TapCommand { get; set; }
		public System.Windows.Input.ICommand DownloadCommand { get; set; }

		/// <summary>
		/// The exception repository is the only injected dependency; it is used by every failure
		/// path below to save a record before showing a popup.
		/// </summary>
		public DocumentsListViewModel(IRepository<DeviceExceptionModel> _iDeviceExceptionRepository)
		{
			_iVELTAREXService = new VELTAREXService();
			TapCommand = new Command(OnTapped);

			this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
			DownloadCommand = new Command<DocumentModel>(DownloadCommandAsync);

			// Init runs again on every "DocumentDataLoaded" message sent while this instance is
			// subscribed, so each message rebuilds the list from scratch.
			MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "DocumentDataLoaded", m =>
			{
				Init(m.Data);
			});
		}

		public void Init(object data)
		{
			// Any payload that is not a ListDocumentsModel leaves DataFiles empty and TitleInfo
			// unchanged.
			var isDocumentList = data is ListDocumentsModel;
			DataFiles = new ObservableCollection<DocumentModel>();
			if (isDocumentList)
			{
				TitleInfo = currenttache.Title;
				var listDocumentsProjets = ((ListDocumentsModel)data).ListDocumentsProjets;
				var listPhotos = ((ListDocumentsModel)data).ListPhotos;
				var listPlans = ((ListDocumentsModel)data).ListPlans;

				if (listDocumentsProjets.Count > 0)
				{

					// Project documents sort by UnitOrder, then by name, so documents in the same
					// unit appear alphabetically.
					var orderlist = listDocumentsProjets.OrderBy(x => x.UnitOrder)
														.ThenBy(x => x.DocumentName).ToList();
					DataFiles = new ObservableCollection<DocumentModel>(orderlist);
					foreach (var document in orderlist)
					{
						// Colour follows the position in the sorted list: index 0 is white, 1 is
						// "#BBD2E1", 2 white again, giving striped rows.
						document.Color = (orderlist.IndexOf(document) % 2) == 0 ? "#FFFFFF" : "#BBD2E1";
						document.IsDocDevice = false;
						document.IsDocProjet = true;
						// Every project document carries the total project count, e.g. 4 for a
						// list of four.
						document.QuantiteDocProjet = orderlist.Count;
					}
				}

				if (listPhotos != null)
				{
					foreach (var photo in listPhotos)
					{
						// Photo stripes restart at index 0 within the photo list, independent of
						// how many project documents precede them. A 19-character name becomes 11
						// characters after the two removals; a shorter name makes Remove throw.
						DocumentModel photoDocument = new DocumentModel
						{
							DocDeviceType = photo.Type_photo,
							DocDeviceIdTechnique = photo.id_Technique + photo.PB,
							DocDeviceUnit = "Photos",
							DocumentName = photo.Nom_photo.Remove(6, 4).Remove(11, 4),
							UnitName = "ZT",
							File = photo.Nom_photo,
							IsDocDevice = true,
							IsDocProjet = false,
							Color = (listPhotos.IndexOf(photo) % 2) == 0 ? "#FFFFFF" : "#BBD2E1",
							QuantiteDocDevice = listPlans != null ? listPlans.Count + listPhotos.Count : listPhotos.Count
						};
						DataFiles.Add(photoDocument);
					}
				}
				if (listPlans != null)
				{
					foreach (var plan in listPlans)
					{
						// Plan names follow the same rule as photo names: at least 19 characters,
						// with two 4-character blocks removed at offsets 6 and 15 of the original
						// name.
						DocumentModel planDocument = new DocumentModel
						{
							DocDeviceType = plan.Type_plan,
							DocDeviceIdTechnique = plan.Id_technique + plan.PB,
							DocDeviceUnit = "Plans",
							DocumentName = plan.Nom_photo_plan.Remove(6, 4).Remove(11, 4),
							UnitName = "ZT",
							File = plan.Nom_photo_plan,
							IsDocDevice = true,
							IsDocProjet = false,
							Color = (listPlans.IndexOf(plan) % 2) == 0 ? "#FFFFFF" : "#BBD2E1",
							QuantiteDocDevice = listPhotos != null ? listPlans.Count + listPhotos.Count : listPlans.Count
						};
						DataFiles.Add(planDocument);
					}
				}
			}
		}

		[Obsolete]
		async void DownloadCommandAsync(DocumentModel document)
		{
			//If has persmission show confirm popup to ask download confirmation
			if (await PermissionsUtils.CheckPermissions(Permission.Storage))
			{
				await ShowConfirmPopup(AppResources.msg304, "Téléchargement", "Confirmer", "Annuler",
					new Command(() => { DownloadAsync(document); }),
					new Command(async () => { await ClosePopups(); }));
			}
			//If not has persmission save exception and show popup
			else
			{
				// Without storage permission nothing is downloaded; a record with code "0135" is
				// saved and the user is told to update settings.
				DeviceExceptionModel device_exception = new DeviceExceptionModel
				{
					Date_exception = DateTime.Now,
					Marque = DeviceInfo.Name,
					Version_android = DeviceInfo.VersionString,
					Id_user = currentuserid,
					Libelle = "Liste documents",
					Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage",
					Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.",
					Interface = "Liste documents",
					Code_ER = "0135"
				};
				await _iDeviceExceptionRepository.Insert(device_exception);
				await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => { await ClosePopups(); }));
			}

		}

		private async void DownloadAsync(DocumentModel dataFile)
		{
			try
			{
				// Permission is checked again here because DownloadAsync runs later, from the
				// confirm button, after the first check.
				await ShowLoadingPopup(AppResources.msg403);
				//first let's check the permission
				if (await PermissionsUtils.CheckPermissions(Permission.Storage))
				{
					// The stored extension includes its leading dot, so ".PDF" yields "pdf" for
					// the viewer and "name.pdf" for the saved file.
					string ext = dataFile.Extension.Substring(1).ToLower();
					var docName = dataFile.DocumentName + dataFile.Extension.ToLower();
					// The IsDocDevice flag is passed on, so photos and plans are downloaded
					// differently from project documents by the service.
					var filePath = await _iVELTAREXService.DownloadFileAsync(dataFile.File, docName, dataFile.IsDocDevice, currentuserid,curentcleActiv);
					// The downloaded path is captured by the confirm command, so the file is
					// opened only if the user confirms.
					await ShowConfirmPopup(AppResources.msg306, "Ouvrir fichier", "Confirmer", "Annuler", new Command(async () => { await ShowFileAsync(filePath, ext); }), new Command(async () => { await ClosePopups(); }));
				}
				else
				{
					DeviceExceptionModel device_exception = new DeviceExceptionModel
					{
						Id_tache_trav = currenttache.Id_tache,
						Date_exception = DateTime.Now,
						Marque = DeviceInfo.Name,
						Version_android = DeviceInfo.VersionString,
						Id_user = currentuserid,
						Libelle = "Problème accès Stockage",
						Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage",
						Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.",
						Interface = "Liste des documents",
						Code_ER = "0135"
					};
					await _iDeviceExceptionRepository.Insert(device_exception);
					await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => { await ClosePopups(); }));
				}
			}
			catch (DownloadFileException e)
			{

				DeviceExceptionModel fileException = new DeviceExceptionModel
				{
					Date_exception = DateTime.Now,
					Marque = DeviceInfo.Name,
					Version_android = DeviceInfo.VersionString,
					Id_user = currentuserid,
					Libelle = "Téléchargement",
					Explication = "Fichier null",
					Message = "308 – Un problème est survenu lors du téléchargement du fichier.Réessayez ou contactez votre référent. ",
					Interface = "Liste des documents",
					Code_ER = "0124"
				};
				await _iDeviceExceptionRepository.Insert(fileException);
				await ShowPopup(AppResources.msg308, "Téléchargement", new Command(async () => { await ClosePopups(); }));
			}
			catch (Exception ex)
			{
				DeviceExceptionModel fileException = new DeviceExceptionModel
				{
					Date_exception = DateTime.Now,
					Marque = DeviceInfo.Name,
					Version_android = DeviceInfo.VersionString,
					Id_user = currentuserid,
					Libelle = "Téléchargement",
					Explication = ex.ToString(),
					Message = "308 – Un problème est survenu lors du téléchargement du fichier.Réessayez ou contactez votre référent. ",
					Interface = "Liste des documents",
					Code_ER = "0124"
				};
				await _iDeviceExceptionRepository.Insert(fileException);
				await ShowPopup(AppResources.msg308, "Téléchargement", new Command(async () => { await ClosePopups(); }));
			}
		}

		/// <summary>
		/// Opens a downloaded file; both a false result and an exception are saved with code "0115"
		/// and reported with the same message.
		/// </summary>
		async Task ShowFileAsync(string filepath, string extension)
		{
			try
			{

				// Popups are closed before the external viewer is launched.
				await ClosePopups();
				// The platform-specific IDownloader is resolved at call time; false means no
				// application could open the file.
				if (!DependencyService.Get<VELTAREX.Services.IDownloader>().ShowFile(filepath, extension))
				{
					DeviceExceptionModel showFileException = new DeviceExceptionModel
					{
						Date_exception = DateTime.Now,
						Marque = DeviceInfo.Name,
						Version_android = DeviceInfo.VersionString,
						Id_user = currentuserid,
						Libelle = "Ouverture fichier",
						Explication = "Pas d'application disponible pour ouvrir le fichier",
						Message = "310 – Un problème est survenu lors d’ouverture du fichier. Réessayez ou contactez votre référent.",
						Interface = "Liste des documents",
						Code_ER = "0115"
					};
					await _iDeviceExceptionRepository.Insert(showFileException);
					await ShowPopup("310 – Un problème est survenu lors d’ouverture du fichier. Réessayez ou contactez votre référent.", "Ouverture fichier ", new Command(async () => { await ClosePopups(); }));
				}
			}
			catch (Exception e)
			{
				DeviceExceptionModel showFileException = new DeviceExceptionModel
				{
					Date_exception = DateTime.Now,
					Marque = DeviceInfo.Name,
					Version_android = DeviceInfo.VersionString,
					Id_user = currentuserid,
					Libelle = "Ouverture fichier",
					Explication = e.ToString(),
					Message = "310 – Un problème est survenu lors d’ouverture du fichier. Réessayez ou contactez votre référent.",
					Interface = "Liste des documents",
					Code_ER = "0115"
				};
				await _iDeviceExceptionRepository.Insert(showFileException);
				await ShowPopup("310 – Un problème est survenu lors d’ouverture du fichier. Réessayez ou contactez votre référent.", "Ouverture fichier ", new Command(async () => { await ClosePopups(); }));
			}
		}

		/// <summary>
		/// Tapping leaves the screen by popping the current page from the main page's navigation
		/// stack.
		/// </summary>
		async void OnTapped(object s)
		{
			await Application.Current.MainPage.Navigation.PopAsync();
		}
	}
}
