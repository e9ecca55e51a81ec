/*
 * Lets the user connect a Dropbox account, then back up or restore the app's data, import flight
 * logs from two other apps' databases, or open an export setup. Every action button starts
 * disabled and is switched on by DBAuthenticated, which runs after a sign-in through
 * OnAuthenticated. DBAuthenticated reads the dates of the backup and the two import files on the
 * account. The fields localFilesFound, backupFound and backupDate carry what was found between
 * handlers. Throughout, a date in year 2000 or earlier is treated as "not found". Overwriting
 * actions push a modal page, ask for confirmation, run only on Yes, then pop the page.
 */
using System;
using System.IO;

using Xamarin.Forms;

namespace RCLiPoLog
{
	public partial class DropboxPage : ContentPage
	{
		DropBoxService db;

		/// <summary>
		/// Set by ImportT3dad or ImportRcFlightbook inside the confirmation continuation, and shown
		/// in messageImport once the modal page is popped.
		/// </summary>
		string T3chDataMessage;
		string rcFlightbookMessage;

		/// <summary>
		/// Set only by OnAppearing; DBAuthenticated uses it to decide whether backup is possible.
		/// </summary>
		bool localFilesFound;
		/// <summary>
		/// True once the account's last save date is after 2000; OnBackup uses it to decide whether
		/// to ask before overwriting, and logout clears it.
		/// </summary>
		bool backupFound;

		/// <summary>
		/// The date of the backup the account holds; a kept backup moves to a folder named by it.
		/// </summary>
		DateTime backupDate;

		public DropboxPage()
		{
			InitializeComponent();

			Title = "Dropbox";

			db = new DropBoxService();
			db.OnAuthenticated += DBAuthenticated;

			backupButton.IsEnabled = false;
			restoreButton.IsEnabled = false;
			importButton.IsEnabled = false;
			importRcFbButton.IsEnabled = false;
			exportButton.IsEnabled = false;

			// With a stored token, the login button reads "Connect", which is not translated, and
			// logout stays enabled; without a token, logout is disabled.
			if (db.IsAccessTokenSet())
				dropboxLoginButton.Text = "Connect";
			else
				dropboxLogoutButton.IsEnabled = false;

		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// A write time in year 2000 or earlier, such as DateTime.MinValue, counts as no local
			// files, so backup stays disabled.
			DateTime t = Data.GetLocalFilesLastWrite();
			if (t.Year > 2000)
			{
				detailsLocal.Text = Data.Translate("LocalModified") + ": " + t.ToString();
				localFilesFound = true;
			}
			else
				detailsLocal.Text = Data.Translate("LocalNotFound");
		}

		async void OnDBLogin(object sender, EventArgs e)
		{
			// Any stored token is dropped before the sign-in page is pushed; a successful sign-in
			// returns through OnAuthenticated.
			db.ClearAccessToken();

			await Navigation.PushAsync(db);
		}

		/// <summary>
		/// Puts the buttons back in their signed-out state and forgets backupFound; backupDate is
		/// left as it was.
		/// </summary>
		void OnDBLogout(object sender, EventArgs e)
		{
			db.ClearAccessToken();
			backupButton.IsEnabled = false;
			restoreButton.IsEnabled = false;
			importButton.IsEnabled = false;
			importRcFbButton.IsEnabled = false;
			exportButton.IsEnabled = false;
			dropboxLoginButton.IsEnabled = true;
			dropboxLogoutButton.IsEnabled = false;
			dropboxLoginButton.Text = Data.Translate("Login");
			detailsDropbox.Text = string.Empty;
			detailsImport.Text = string.Empty;
			detailsRcFlightbook.Text = string.Empty;
			backupFound = false;
		}

		async void OnBackup(object sender, EventArgs e)
		{
			StackLayout content = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };

			content.Children.Add(new Label() { Text = Data.Translate("DropboxBackup") });
			// The bar is handed to BackupFiles along with the backup date.
			ProgressBar progressBar = new ProgressBar() { Progress = 0 };

			ContentPage progressPage = new ContentPage
			{
				Content = content
			};

			content.Children.Add(progressBar);
			await Navigation.PushModalAsync(progressPage);

			// Confirmation is needed only when a backup exists and keeping old backups is off;
			// with the option on, the backup runs without asking.
			if (backupFound && !Data.options.DropboxKeepBackups)
			{
				await DisplayAlert(Data.Translate("OverwriteData"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"))
					.ContinueWith(t =>
					{
						if (t.Result)
							DropBox.BackupFiles(db.GetAccessToken(), backupDate, progressBar);
					});
			}
			else
				DropBox.BackupFiles(db.GetAccessToken(), backupDate, progressBar);

			// After the modal page closes, the last save date is read again, so the label,
			// backupDate and the restore button reflect the new backup.
			await Navigation.PopModalAsync();

			DateTime t = (await DropBox.GetDropboxLastSave(db.GetAccessToken())).Item1;
			if (t.Year > 2000)
			{
				detailsDropbox.Text = Data.Translate("BackupModified") + ": " + t.ToString();
				backupDate = t;
			}
			else
				detailsDropbox.Text = Data.Translate("BackupNotFound");

			restoreButton.IsEnabled = backupFound = t.Year > 2000;
		}

		async void OnRestore(object sender, EventArgs e)
		{
			ContentPage progressPage = new ContentPage
			{
				Content = new Label () { Text = Data.Translate("DropboxRestore"), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand }
			};

			await Navigation.PushModalAsync(progressPage);

			// The modal label stays behind the alert; RestoreData runs only on Yes, and the page
			// is popped either way.
			await DisplayAlert(Data.Translate("OverwriteData"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"))
				.ContinueWith(t =>
				{
					if (t.Result)
						RestoreData();
				});

			await Navigation.PopModalAsync();
		}

		async void OnImport(object sender, EventArgs e)
		{
			// Imports need FullVersion or Unlocked; otherwise only the unlock help page is shown.
			if (!Data.FullVersion && !Data.Unlocked)
				await Navigation.PushAsync(new UnlockHelpPage());
			else
			{
				ContentPage progressPage = new ContentPage
				{
					Content = new Label () { Text = Data.Translate("DropboxT3chDad"), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand }
				};

				await Navigation.PushModalAsync(progressPage);

				await DisplayAlert(Data.Translate("OverwriteData"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"))
					.ContinueWith(t =>
					{
						if (t.Result)
							ImportT3dad();
					});

				await Navigation.PopModalAsync();

				// If the user answered No, the previous message is shown again, or null on first
				// use.
				messageImport.Text = T3chDataMessage;
			}
		}

		async void OnImportHelp(object sender, EventArgs e)
		{
			await DisplayAlert("Import T3chDad RCFlightLog", "Dropbox file location: /Apps/RcFlightLog/RCFlightLog.sqlite", Data.Translate("Ok"));
		}

		async void OnImportRcFb(object sender, EventArgs e)
		{
			if (!Data.FullVersion && !Data.Unlocked)
				await Navigation.PushAsync(new UnlockHelpPage());
			else
			{
				ContentPage progressPage = new ContentPage
				{
					Content = new Label () { Text = Data.Translate("DropboxRcFb"), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand }
				};

				await Navigation.PushModalAsync(progressPage);

				await DisplayAlert(Data.Translate("OverwriteData"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"))
					.ContinueWith(t =>
					{
						if (t.Result)
							ImportRcFlightbook();
					});

				await Navigation.PopModalAsync();

				messageImport.Text = rcFlightbookMessage;
			}
		} 

		async void OnImportRcFbHelp(object sender, EventArgs e)
		{
			await DisplayAlert("Import rcFlightbook", "Dropbox file location: /Apps/RcFlightBook/rcflightbook.sqlite3", Data.Translate("Ok"));
		} 

		/// <summary>
		/// Files are restored first so that ReloadData reads them; only afterwards is the current
		/// token written into the options and saved.
		/// </summary>
		protected void RestoreData()
		{
			DropBox.RestoreFiles(db.GetAccessToken());

			Data.ReloadData();

			// Do not replace token with possible different account
			Data.options.DropboxToken = db.GetAccessToken();

			Data.SaveOptions();
		}

		/// <summary>
		/// Three outcomes: a failed copy gives ImportCopyError, a failed Import gives ImportError,
		/// and success reloads the data.
		/// </summary>
		protected void ImportT3dad()
		{
			if (DropBox.ImportT3chDad(db.GetAccessToken()))
			{
				T3chDadImport t = new T3chDadImport ();

				if (t.Import())
				{
					T3chDataMessage = Data.Translate("ImportSuccess");
					Data.ReloadData();
				}
				else
					T3chDataMessage = Data.Translate("ImportError");
			}
			else
				T3chDataMessage = Data.Translate("ImportCopyError");
		}

		/// <summary>
		/// Same three outcomes as ImportT3dad, for the rcFlightbook database.
		/// </summary>
		protected void ImportRcFlightbook()
		{
			if (DropBox.ImportRcFlightbook(db.GetAccessToken()))
			{
				rcFlightbookSQL t = new rcFlightbookSQL ();

				if (t.Import())
				{
					rcFlightbookMessage = Data.Translate("ImportSuccess");
					Data.ReloadData();
				}
				else
					rcFlightbookMessage = Data.Translate("ImportError");
			}
			else
				rcFlightbookMessage = Data.Translate("ImportCopyError");
		}

		protected async void OnExport(object sender, EventArgs e)
		{
			Export export = new Export();

			// The export goes to a temporary file in the data folder; the config page also
			// receives the access token.
			export.exportFile = Path.Combine(Data.GetDataFolder(), "tmpExport.txt");

			await Navigation.PushAsync(new ExportConfigPage(export, db.GetAccessToken()));
		}

		async void DBAuthenticated()
		{
			dropboxLoginButton.IsEnabled = false;

			// Item2 tells whether the account could be queried; if it is false, the token is
			// cleared and the page returns to signed-out.
			Tuple<DateTime, bool> t = await DropBox.GetDropboxLastSave(db.GetAccessToken());
			if (t.Item2)
			{
				DateTime date = t.Item1;

				if (date.Year > 2000)
				{
					detailsDropbox.Text = Data.Translate("BackupModified") + ": " + date.ToString();
					backupFound = true;
					backupDate = date;
				}
				else
					detailsDropbox.Text = Data.Translate("BackupNotFound");

				date = await DropBox.GetDropboxT3chDadDate(db.GetAccessToken());

				if (date.Year > 2000)
					detailsImport.Text = Data.Translate("T3chDadModified") + ": " + date.ToString();
				else
					detailsImport.Text = Data.Translate("T3chDadNotFound");

				// Each import button is enabled only when its file's date is after 2000.
				importButton.IsEnabled = date.Year > 2000;

				date = await DropBox.GetDropboxRcFlightbookDate(db.GetAccessToken());

				if (date.Year > 2000)
					detailsRcFlightbook.Text = Data.Translate("RCFlightbookModified") + ": " + date.ToString();
				else
					detailsRcFlightbook.Text = Data.Translate("RCFlightbookNotFound");

				importRcFbButton.IsEnabled = date.Year > 2000;

				restoreButton.IsEnabled = backupFound;
				// Backup also needs local files, which OnAppearing must have found.
				backupButton.IsEnabled = localFilesFound;
				dropboxLogoutButton.IsEnabled = true;
				exportButton.IsEnabled = true;
			}
			else
			{
				dropboxLoginButton.Text = Data.Translate("Login");
				dropboxLoginButton.IsEnabled = true;
				dropboxLogoutButton.IsEnabled = false;

				db.ClearAccessToken();
			}
		}
	}
}
