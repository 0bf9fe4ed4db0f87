/*
 * Drives AccountsViewModel through one account's whole life, starting from a fresh workspace so
 * the list begins empty. The steps are a save refused for a missing creator ID, a save that adds
 * the first account, a second add, an edit, a switch of the active account, a connection test and
 * a delete. Each command that finishes asynchronously goes through RunAsync, which waits for
 * AccountsChanged. Results are checked on the view model's Accounts list, and the connection test
 * is checked against rows read back from DatabaseService.
 */
using SelreVia.Models;
using SelreVia.Services.Security;
using SelreVia.Services.Storage;
using SelreVia.ViewModels;
using System.Windows.Input;
using Xunit;

namespace SelreVia.Tests;

public class AccountsTests
{
    /// <summary>
    /// Runs an account command and waits for the AccountsChanged that ends it.
    /// </summary>
    private static async Task RunAsync(AccountsViewModel viewModel, ICommand command, object? parameter = null)
    {
        // The handler is attached before Execute, so an event raised while the command is still
        // starting is not missed. TrySetResult ignores any extra events, and WaitAsync throws
        // TimeoutException if nothing arrives within 30 seconds.
        var done = new TaskCompletionSource();
        Action onChanged = () => done.TrySetResult();
        viewModel.AccountsChanged += onChanged;
        command.Execute(parameter);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        viewModel.AccountsChanged -= onChanged;
    }

    [Fact]
    public async Task AccountsAreAddedEditedActivatedTestedAndDeleted()
    {
        TestEnvironment.FreshWorkspace();
        var viewModel = new AccountsViewModel();

        viewModel.NewApiKey = "key-one";
        // With no creator ID the save is rejected at once, so a plain Execute and an immediate
        // status check are enough and no AccountsChanged is awaited.
        viewModel.SaveAccountCommand.Execute(null);
        Assert.Equal("Silakan masukkan Roblox User ID (Creator ID).", viewModel.StatusFeedback);

        // The creator ID is given with spaces around it, and the save is still expected to resolve
        // the name and community checked below.
        viewModel.NewCreatorId = " 1001 ";
        viewModel.NewCommunityId = "5001";
        await RunAsync(viewModel, viewModel.SaveAccountCommand);
        var first = Assert.Single(viewModel.Accounts);
        Assert.Equal("Selre Builder (@selrevia_builder)", first.Name);
        Assert.Equal("Selre Music Community", first.CommunityName);
        // This is the only account, so the test expects it to be made active.
        Assert.True(first.IsActive);
        // The key is stored only in encrypted form and must decrypt back to the text typed into
        // the form.
        Assert.Equal("key-one", EncryptionService.Decrypt(first.EncryptedApiKey));
        Assert.False(viewModel.IsEditingAccount);

        viewModel.NewCreatorId = "424242";
        viewModel.NewApiKey = "sim";
        // With the key "sim", the name is expected to fall back to "User " plus the creator ID.
        // The account stays inactive because one is already active.
        await RunAsync(viewModel, viewModel.AddAccountCommand);
        var second = viewModel.Accounts.Single(a => a.CreatorId == "424242");
        Assert.Equal("User 424242", second.Name);
        Assert.False(second.IsActive);

        // StartEditAccount runs synchronously: it loads the decrypted key back into the form and
        // switches the submit text. The following save then updates the same Id instead of adding
        // a new account.
        viewModel.StartEditAccountCommand.Execute(second);
        Assert.Equal("sim", viewModel.NewApiKey);
        Assert.Equal("Simpan Perubahan", viewModel.SubmitButtonText);
        viewModel.NewCreatorId = "1002";
        await RunAsync(viewModel, viewModel.SaveAccountCommand);
        second = viewModel.Accounts.Single(a => a.Id == second.Id);
        Assert.Equal("Second Creator (@second_creator)", second.Name);

        // Making the second account active must clear the flag on the first, so only one account
        // is active at a time.
        await RunAsync(viewModel, viewModel.SetActiveAccountCommand, second);
        Assert.True(viewModel.Accounts.Single(a => a.Id == second.Id).IsActive);
        Assert.False(viewModel.Accounts.Single(a => a.Id == first.Id).IsActive);

        // The first account is looked up again in the refreshed list before it is passed to the
        // connection test.
        first = viewModel.Accounts.Single(a => a.Id == first.Id);
        await RunAsync(viewModel, viewModel.TestConnectionCommand, first);
        // StatusMessage and LastUsed are read from the database, which shows the test result was
        // persisted and not only shown in the view.
        var tested = (await DatabaseService.Instance.GetAccountsAsync()).Single(a => a.Id == first.Id);
        Assert.Equal("Connected successfully to Roblox Open Cloud API.", tested.StatusMessage);
        Assert.NotNull(tested.LastUsed);

        // Deleting the first account leaves only the second.
        await RunAsync(viewModel, viewModel.DeleteAccountCommand, first);
        Assert.Equal(second.Id, Assert.Single(viewModel.Accounts).Id);
    }
}
