/*
 * Admin window that lists all users in a grid and acts on the selected row: add, edit, password
 * reset, and activate/deactivate. It builds its own UserService over the given database context
 * and passes that service, plus the acting user's id, to UserEditWindow. After each successful
 * dialog or toggle it reloads the whole list through RefreshAsync.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class UserListWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly UserService _service;
    private readonly int _actorId;

    public UserListWindow(EkoDbContext db, int actorId)
    {
        InitializeComponent();
        _db = db;
        _actorId = actorId;
        _service = new UserService(db);

        // The first load runs when the window is shown, since the constructor cannot await.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            Grid.ItemsSource = await _service.ListAllAsync();
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous items and the error goes only to the log.
            FileLogger.Write("User", "list-error", ex.ToString());
        }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new UserEditWindow(_service, _actorId, null) { Owner = this };
        if (dlg.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not User user) return;
        var dlg = new UserEditWindow(_service, _actorId, user) { Owner = this };
        if (dlg.ShowDialog() == true) await RefreshAsync();
    }

    /// <summary>
    /// MouseButtonEventArgs is a RoutedEventArgs, so a double-click reuses the edit path and its
    /// selection check.
    /// </summary>
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Edit_Click(sender, e);

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not User user) return;
        var pwd = Microsoft.VisualBasic.Interaction.InputBox(
            user.Username + " için yeni şifre (en az 4 karakter):", "Şifre Sıfırla", string.Empty);
        // InputBox returns an empty string when cancelled, so cancelling also shows this length
        // message.
        if (pwd.Length < 4)
        {
            MessageBox.Show("Şifre en az 4 karakter olmalı.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await _service.AdminResetPasswordAsync(user.Id, pwd);
            MessageBox.Show("Şifre sıfırlandı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not User user) return;
        try
        {
            // Flips the row's current flag, so an active user becomes inactive; the refresh then
            // shows the stored state.
            await _service.SetActiveAsync(user.Id, !user.IsActive, _actorId);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
