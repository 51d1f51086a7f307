/*
 * Builds one row per problem entry of a work task into the page's flex layout, splitting each
 * entry's IPON_PT field into three columns. The constructor keeps the task's list, OnAppearing
 * fills the layout only on the page's first appearance, and each appearance broadcasts a loaded
 * message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VELTAREX.Messages;
using VELTAREX.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FicheInfoView : ContentPage
	{
		/// <summary>
		/// Set on the first disappearance so that returning to the page does not add every row a
		/// second time.
		/// </summary>
		bool _hasDisappeared;
		List<PbTacheModel> _pbTaches = new List<PbTacheModel>();
		public FicheInfoView (TacheTravauxModel tacheTravaux)
		{
			InitializeComponent ();
			NavigationPage.SetHasNavigationBar (this, false);
			this._pbTaches = tacheTravaux.PbTaches;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			// Rows are only added before any disappearance; adding them again would duplicate
			// every row under the existing ones.
			if (!this._hasDisappeared) {
			this.AddPbToFicheInfo(this._pbTaches);
			}
			// Sent on every appearance, including returns, unlike the row building above.
			MessagingCenter.Send(new ViewsLoadedMessages(), "FicheInfoViewLoaded");
		}
		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			this._hasDisappeared = true;
		}

		async private void AddPbToFicheInfo(List<PbTacheModel> items)
		{
			try {
				// Each item yields one grid, so an empty list leaves the layout unchanged.
				foreach (var item in items) {
					// ID PB IPON
					// pour 3 colonnes
					var pbIpon = new Label
					{
						Text = "ID PB IPON :",
						TextColor = Color.Black,
						FontAttributes = FontAttributes.Bold
					};
					var pbPt = new Label
					{
						Text = "ID PB PT :",
						TextColor = Color.Black,
						FontAttributes = FontAttributes.Bold
					};
					var pbTerrain = new Label
					{
						Text = "ID PB Terrain :",
						TextColor = Color.Black,
						FontAttributes = FontAttributes.Bold
					};

					// Valeurs
					var value_Ipon = new Label
					{
						Text = item.IPON_PT.Split('|')[0],
						TextColor = Color.Black,
					};
					// Each value label splits IPON_PT on '|' and takes one segment, so "A|B|C"
					// gives A, B and C. With fewer than three segments the index throws and the
					// empty catch ends the loop, so later items get no row.
					var value_Pt = new Label
					{
						Text = item.IPON_PT.Split('|')[1],
						TextColor = Color.Black,
					};
					var value_Terrain = new Label
					{
						Text = item.IPON_PT.Split('|')[2],
						TextColor = Color.Black,
					};

					//ID PB IPON
					var childIDPBIPONStack = new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						HeightRequest = 33,
						HorizontalOptions = LayoutOptions.FillAndExpand,
					};		
					// ID PB PT
					var childIDPBPTStack = new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						HeightRequest = 33,
						HorizontalOptions = LayoutOptions.FillAndExpand,
					};
					// ID PB Terrain
					var childIDPBTerrainStack = new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						HeightRequest = 33,
						HorizontalOptions = LayoutOptions.FillAndExpand,
					};

					childIDPBIPONStack.Children.Add(value_Ipon);
					childIDPBPTStack.Children.Add(value_Pt);
					childIDPBTerrainStack.Children.Add(value_Terrain);


					// One star row and three equal star columns, with stack i placed in column i.
					var gridLayout = new Grid();
					gridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
					gridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					gridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					gridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });


					gridLayout.Children.Add(childIDPBIPONStack, 0, 0);
					gridLayout.Children.Add(childIDPBPTStack, 1, 0);
					gridLayout.Children.Add(childIDPBTerrainStack, 2, 0);


					//Add to flexlayout
					Device.BeginInvokeOnMainThread(() =>{
						// Queued to the main thread, so rows appear in item order after the loop
						// has finished.
						this.flexlayout.Children.Add(gridLayout);
					});
				}
			} catch (Exception ex) {}
		}

		protected override bool OnBackButtonPressed()
		{
			// Content is cleared before the base back handling runs.
			this.Content = null;
			return base.OnBackButtonPressed();
		}
	}
}
