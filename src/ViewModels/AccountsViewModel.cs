/*
 * Manages the list of stored creator accounts and one shared form that is used both to add a new
 * account and to edit an existing one. The IsEditingAccount flag decides whether a save creates or
 * updates. Both paths look up display names through _robloxService, encrypt the API key, write
 * through DatabaseService.Instance and then reload Accounts. Every change that is written to the
 * database ends by raising AccountsChanged. StartEditAccount fills the form fields and CancelEdit
 * clears them, and both re-raise the notifications for the computed header texts.
 */
using SelreVia.Models;
using SelreVia.Services.Roblox;
using SelreVia.Services.Security;
using SelreVia.Services.Storage;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SelreVia.ViewModels
{
    public class AccountsViewModel : BaseViewModel
    {
        /// <summary>
        /// The same collection instance is cleared and refilled on every reload rather than
        /// replaced, so anything bound to it keeps its binding.
        /// </summary>
        public ObservableCollection<RobloxAccount> Accounts { get; } = new ObservableCollection<RobloxAccount>();

        /// <summary>
        /// The New* fields back the single add/edit form. They hold plain text while the form is
        /// open, and the API key is encrypted only when a save writes the account.
        /// </summary>
        private string _newApiKey = string.Empty;
        public string NewApiKey
        {
            get => _newApiKey;
            set => SetProperty(ref _newApiKey, value);
        }

        private string _newCreatorId = string.Empty;
        public string NewCreatorId
        {
            get => _newCreatorId;
            set => SetProperty(ref _newCreatorId, value);
        }

        private string _newCommunityId = string.Empty;
        public string NewCommunityId
        {
            get => _newCommunityId;
            set => SetProperty(ref _newCommunityId, value);
        }

        private string _newRoblosecurityCookie = string.Empty;
        public string NewRoblosecurityCookie
        {
            get => _newRoblosecurityCookie;
            set => SetProperty(ref _newRoblosecurityCookie, value);
        }

        private string _statusFeedback = string.Empty;
        public string StatusFeedback
        {
            get => _statusFeedback;
            set => SetProperty(ref _statusFeedback, value);
        }

        /// <summary>
        /// Chooses the branch in ExecuteSaveAccountAsync: true sends a save to
        /// ExecuteUpdateAccountAsync, false sends it to ExecuteAddAccountAsync.
        /// </summary>
        private bool _isEditingAccount = false;
        public bool IsEditingAccount
        {
            get => _isEditingAccount;
            set => SetProperty(ref _isEditingAccount, value);
        }

        /// <summary>
        /// Identifies which stored account an update targets. It is null whenever the form is in
        /// add mode.
        /// </summary>
        private string? _editingAccountId = null;
        public string? EditingAccountId
        {
            get => _editingAccountId;
            set => SetProperty(ref _editingAccountId, value);
        }

        private string _editingAccountName = string.Empty;
        public string EditingAccountName
        {
            get => _editingAccountName;
            set => SetProperty(ref _editingAccountName, value);
        }

        /// <summary>
        /// These computed texts raise no change notification of their own. StartEditAccount and
        /// CancelEdit raise OnPropertyChanged for them by hand after toggling IsEditingAccount, or
        /// the form header would keep showing the old mode.
        /// </summary>
        public string FormHeaderTitle => IsEditingAccount ? $"EDIT PROFIL ROBLOX: {EditingAccountName}" : "ADD ROBLOX PROFILE";
        public string SubmitButtonText => IsEditingAccount ? "Simpan Perubahan" : "Tambah Profil Roblox";
        public string FormDescription => IsEditingAccount 
            ? "Perbarui User ID, API Key, ID Komunitas, atau Cookie .ROBLOSECURITY untuk akun ini tanpa perlu mengetik ulang dari awal." 
            : "Masukkan User ID, API Key Roblox, dan ID Komunitas / Grup. Display Name & nama grup akan terisi otomatis, dan izin akses audio akan disetel untuk grup komunitas tersebut.";

        public ICommand SaveAccountCommand { get; }
        public ICommand AddAccountCommand { get; }
        public ICommand StartEditAccountCommand { get; }
        public ICommand EditActiveAccountCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand SetActiveAccountCommand { get; }
        public ICommand DeleteAccountCommand { get; }
        public ICommand TestConnectionCommand { get; }

        /// <summary>
        /// Raised after every add, update, activate, delete or connection test, once the list has
        /// been reloaded, so listeners see the new state.
        /// </summary>
        public event Action? AccountsChanged;

        private readonly RobloxOpenCloudService _robloxService = new RobloxOpenCloudService();

        public AccountsViewModel()
        {
            // AddAccountCommand is the same command object, so either binding runs the
            // mode-dependent save.
            SaveAccountCommand = new RelayCommand(async () => await ExecuteSaveAccountAsync());
            AddAccountCommand = SaveAccountCommand;
            
            // Pattern matching makes these commands do nothing when the command parameter is not a
            // RobloxAccount.
            StartEditAccountCommand = new RelayCommand(p => { if (p is RobloxAccount acc) StartEditAccount(acc); });
            EditActiveAccountCommand = new RelayCommand(() => EditActiveAccount());
            CancelEditCommand = new RelayCommand(() => CancelEdit());
            
            SetActiveAccountCommand = new RelayCommand(async p => { if (p is RobloxAccount acc) await ExecuteSetActiveAsync(acc); });
            DeleteAccountCommand = new RelayCommand(async p => { if (p is RobloxAccount acc) await ExecuteDeleteAsync(acc); });
            TestConnectionCommand = new RelayCommand(async p => { if (p is RobloxAccount acc) await ExecuteTestConnectionAsync(acc); });
        }

        /// <summary>
        /// Replaces the whole collection contents with whatever the database returns now, so edits
        /// made in memory only survive if they were saved first.
        /// </summary>
        public async Task LoadAccountsAsync()
        {
            var list = await DatabaseService.Instance.GetAccountsAsync();
            Accounts.Clear();
            foreach (var acc in list)
            {
                Accounts.Add(acc);
            }
        }

        public void StartEditAccount(RobloxAccount acc)
        {
            if (acc == null) return;
            IsEditingAccount = true;
            EditingAccountId = acc.Id;
            EditingAccountName = acc.Name;
            NewCreatorId = acc.CreatorId;
            // The stored key is decrypted into the form so the user edits plain text. The save
            // path encrypts it again.
            NewApiKey = EncryptionService.Decrypt(acc.EncryptedApiKey);
            NewCommunityId = acc.CommunityId;
            NewRoblosecurityCookie = acc.RoblosecurityCookie;

            OnPropertyChanged(nameof(FormHeaderTitle));
            OnPropertyChanged(nameof(SubmitButtonText));
            OnPropertyChanged(nameof(FormDescription));
            
            StatusFeedback = $"Mengedit data akun '{acc.Name}'. Ubah data yang diinginkan lalu klik 'Simpan Perubahan'.";
        }

        public void EditActiveAccount()
        {
            // Falls back to the first account when none is flagged active. If the list is empty,
            // only the feedback message changes.
            var active = Accounts.FirstOrDefault(a => a.IsActive) ?? Accounts.FirstOrDefault();
            if (active != null)
            {
                StartEditAccount(active);
            }
            else
            {
                StatusFeedback = "Belum ada akun yang terdaftar untuk diedit.";
            }
        }

        public void CancelEdit()
        {
            IsEditingAccount = false;
            EditingAccountId = null;
            EditingAccountName = string.Empty;
            NewApiKey = string.Empty;
            NewCreatorId = string.Empty;
            NewCommunityId = string.Empty;
            NewRoblosecurityCookie = string.Empty;

            OnPropertyChanged(nameof(FormHeaderTitle));
            OnPropertyChanged(nameof(SubmitButtonText));
            OnPropertyChanged(nameof(FormDescription));
            
            StatusFeedback = "Edit profil dibatalkan.";
        }

        private async Task ExecuteSaveAccountAsync()
        {
            if (IsEditingAccount)
            {
                await ExecuteUpdateAccountAsync();
            }
            else
            {
                await ExecuteAddAccountAsync();
            }
        }

        private async Task ExecuteAddAccountAsync()
        {
            // Validation stops before any network lookup. An empty community ID is allowed.
            if (string.IsNullOrWhiteSpace(NewCreatorId))
            {
                StatusFeedback = "Silakan masukkan Roblox User ID (Creator ID).";
                return;
            }
            if (string.IsNullOrWhiteSpace(NewApiKey))
            {
                StatusFeedback = "Silakan masukkan Roblox Open Cloud API Key.";
                return;
            }

            StatusFeedback = "Memeriksa profil Roblox...";

            // The display name comes from a lookup on the trimmed creator ID, not from user input.
            var resolvedName = await _robloxService.FetchUserDisplayNameAsync(NewCreatorId.Trim());
            var resolvedCommunityName = "";
            if (!string.IsNullOrWhiteSpace(NewCommunityId))
            {
                StatusFeedback = "Memeriksa ID Komunitas / Grup Roblox...";
                resolvedCommunityName = await _robloxService.FetchGroupDisplayNameAsync(NewCommunityId.Trim());
            }

            var trimmedCommunityId = NewCommunityId?.Trim() ?? string.Empty;
            // Picks a label for messages in this order: the resolved group name, then the raw ID,
            // then a fixed default text. For example, an ID of "42" whose lookup returns blank
            // gives "42".
            var communityDisplay = !string.IsNullOrWhiteSpace(resolvedCommunityName) 
                ? resolvedCommunityName 
                : (!string.IsNullOrWhiteSpace(trimmedCommunityId) ? trimmedCommunityId : "Default (Universe 138330320)");

            // IsActive is true only when the list is empty, so the first registered account
            // becomes active. Later additions start inactive. The default upload target is the
            // user's own ID.
            var newAccount = new RobloxAccount
            {
                Name = resolvedName,
                EncryptedApiKey = EncryptionService.Encrypt(NewApiKey.Trim()),
                CreatorId = NewCreatorId.Trim(),
                DefaultTargetType = TargetType.User,
                DefaultTargetId = NewCreatorId.Trim(),
                DefaultTargetName = "Personal Inventory",
                CommunityId = trimmedCommunityId,
                CommunityName = resolvedCommunityName,
                RoblosecurityCookie = NewRoblosecurityCookie?.Trim() ?? string.Empty,
                IsActive = Accounts.Count == 0,
                CreatedAt = DateTime.UtcNow,
                StatusMessage = $"Connected (Izin: {communityDisplay})"
            };

            await DatabaseService.Instance.SaveAccountAsync(newAccount);
            await LoadAccountsAsync();
            // CancelEdit resets the form and writes its own "cancelled" message, so the success
            // message must be set after it or it would be overwritten.
            CancelEdit();

            StatusFeedback = $"Akun '{newAccount.Name}' berhasil terdaftar dengan izin akses ke: {communityDisplay}.";
            AccountsChanged?.Invoke();
        }

        private async Task ExecuteUpdateAccountAsync()
        {
            if (string.IsNullOrWhiteSpace(EditingAccountId))
            {
                StatusFeedback = "Tidak ada akun yang dipilih untuk diperbarui.";
                return;
            }

            // Cari akun yang diedit di daftar akun, kalau tidak ditemukan, baca dari database.
            var existingAccount = Accounts.FirstOrDefault(a => a.Id == EditingAccountId);
            // Uses the in-memory instance when present, so the same object shown in the list is
            // mutated and saved. The database is read only as a fallback.
            if (existingAccount == null)
            {
                var dbAccounts = await DatabaseService.Instance.GetAccountsAsync();
                existingAccount = dbAccounts.FirstOrDefault(a => a.Id == EditingAccountId);
            }

            // A missing account ends edit mode. Empty fields below keep the form open instead, so
            // the user can correct them.
            if (existingAccount == null)
            {
                CancelEdit();
                StatusFeedback = "Akun tidak ditemukan di database.";
                return;
            }

            if (string.IsNullOrWhiteSpace(NewCreatorId))
            {
                StatusFeedback = "Roblox User ID tidak boleh kosong.";
                return;
            }
            if (string.IsNullOrWhiteSpace(NewApiKey))
            {
                StatusFeedback = "Roblox Open Cloud API Key tidak boleh kosong.";
                return;
            }

            StatusFeedback = "Menyimpan perubahan akun...";

            var trimmedCreatorId = NewCreatorId.Trim();
            var trimmedApiKey = NewApiKey.Trim();
            var trimmedCommunityId = NewCommunityId?.Trim() ?? string.Empty;

            string resolvedName = existingAccount.Name;
            // The name is looked up again only if the creator ID changed after trimming or the
            // stored name is blank. For example, stored "100" and input "100 " skip the lookup.
            if (existingAccount.CreatorId != trimmedCreatorId || string.IsNullOrWhiteSpace(resolvedName))
            {
                StatusFeedback = "Memeriksa profil Roblox User ID...";
                resolvedName = await _robloxService.FetchUserDisplayNameAsync(trimmedCreatorId);
            }

            string resolvedCommunityName = existingAccount.CommunityName;
            // An unchanged community ID keeps the stored group name. A cleared ID also clears the
            // name, and a new non-blank ID triggers a lookup.
            if (existingAccount.CommunityId != trimmedCommunityId)
            {
                if (!string.IsNullOrWhiteSpace(trimmedCommunityId))
                {
                    StatusFeedback = "Memeriksa ID Komunitas / Grup Roblox...";
                    resolvedCommunityName = await _robloxService.FetchGroupDisplayNameAsync(trimmedCommunityId);
                }
                else
                {
                    resolvedCommunityName = string.Empty;
                }
            }

            var communityDisplay = !string.IsNullOrWhiteSpace(resolvedCommunityName) 
                ? resolvedCommunityName 
                : (!string.IsNullOrWhiteSpace(trimmedCommunityId) ? trimmedCommunityId : "Default");

            existingAccount.CreatorId = trimmedCreatorId;
            existingAccount.EncryptedApiKey = EncryptionService.Encrypt(trimmedApiKey);
            existingAccount.Name = resolvedName;
            existingAccount.CommunityId = trimmedCommunityId;
            existingAccount.CommunityName = resolvedCommunityName;
            existingAccount.RoblosecurityCookie = NewRoblosecurityCookie?.Trim() ?? string.Empty;
            existingAccount.StatusMessage = $"Updated (Izin: {communityDisplay})";

            // The API key is re-encrypted on every update even if it is unchanged, because the
            // form only holds plain text.
            await DatabaseService.Instance.SaveAccountAsync(existingAccount);
            await LoadAccountsAsync();
            CancelEdit();

            StatusFeedback = $"Profil akun '{existingAccount.Name}' berhasil diperbarui!";
            AccountsChanged?.Invoke();
        }

        private async Task ExecuteSetActiveAsync(RobloxAccount acc)
        {
            // The database decides which accounts are flagged active. The reload then reflects
            // that through each account's IsActive.
            await DatabaseService.Instance.SetActiveAccountAsync(acc.Id);
            await LoadAccountsAsync();
            StatusFeedback = $"Set '{acc.Name}' sebagai akun aktif.";
            AccountsChanged?.Invoke();
        }

        private async Task ExecuteDeleteAsync(RobloxAccount acc)
        {
            // If the account being deleted is the one open in the form, the form is reset first,
            // so a later save cannot target a deleted ID.
            if (IsEditingAccount && EditingAccountId == acc.Id)
            {
                CancelEdit();
            }
            await DatabaseService.Instance.DeleteAccountAsync(acc.Id);
            await LoadAccountsAsync();
            StatusFeedback = $"Akun '{acc.Name}' telah dihapus.";
            AccountsChanged?.Invoke();
        }

        private async Task ExecuteTestConnectionAsync(RobloxAccount acc)
        {
            StatusFeedback = $"Menguji koneksi untuk '{acc.Name}'...";
            // The result is written onto the passed account together with a LastUsed timestamp. It
            // is then saved and the list reloaded, so the outcome stays after a restart.
            var res = await _robloxService.TestConnectionAsync(acc);
            acc.LastConnectionSuccess = res.Success;
            acc.StatusMessage = res.Message;
            acc.LastUsed = DateTime.UtcNow;
            await DatabaseService.Instance.SaveAccountAsync(acc);
            await LoadAccountsAsync();
            StatusFeedback = res.Message;
            AccountsChanged?.Invoke();
        }
    }
}
