/*
 * The platform account page, built in code. Signed out it shows the sign-in, registration and
 * password reset forms (the sign-in form remembers the account and password through
 * PlatformLoginPreferencesStore when asked to); signed in it shows the account, sign-out, the
 * signed-in devices with revoke and "sign out everywhere", and the username, password and email
 * change forms. Every action goes to the data coordinator; while one runs the page is disabled,
 * and its result message is shown as a notification. The page rebuilds itself when the sign-in
 * state in the coordinator's snapshot changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Platform;

internal sealed class PlatformAccountView : UserControl
{
    private readonly PlatformDataCoordinator dataCoordinator;
    private readonly DesktopNotificationService notificationService;
    private readonly PlatformLoginPreferencesStore loginPreferencesStore = new PlatformLoginPreferencesStore();
    private readonly StackPanel root = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
    private bool? shownSignedIn;
    private string signedOutMode = "login";

    public PlatformAccountView(ProductDefinition platformProduct, PlatformDataCoordinator dataCoordinator, DesktopNotificationService notificationService)
    {
        this.dataCoordinator = dataCoordinator ?? throw new ArgumentNullException(nameof(dataCoordinator));
        this.notificationService = notificationService;
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        this.dataCoordinator.SnapshotChanged += (sender, args) => Dispatcher.BeginInvoke(new Action(() => Rebuild(false)));
        Rebuild(true);
    }

    private void Rebuild(bool force)
    {
        PlatformAccountSession? session = dataCoordinator.Current?.Session;
        if (!force && shownSignedIn == (session != null))
        {
            return;
        }

        shownSignedIn = session != null;
        root.Children.Clear();
        if (session != null)
        {
            BuildSignedIn(session);
        }
        else
        {
            BuildSignedOut();
        }
    }

    private void BuildSignedOut()
    {
        WrapPanel modes = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        foreach ((string mode, string title) in new[] { ("login", "登录"), ("register", "注册"), ("reset", "找回密码") })
        {
            Button modeButton = CreateButton(title, () => { signedOutMode = mode; Rebuild(true); return Task.CompletedTask; });
            modeButton.FontWeight = mode == signedOutMode ? FontWeights.SemiBold : FontWeights.Normal;
            modes.Children.Add(modeButton);
        }

        root.Children.Add(modes);
        if (signedOutMode == "register")
        {
            TextBox username = AddTextField("用户名");
            TextBox email = AddTextField("邮箱");
            TextBox code = AddTextField("验证码");
            root.Children.Add(CreateButton("发送验证码", () => RunAsync(() => dataCoordinator.SendRegistrationCodeAsync(email.Text.Trim()))));
            PasswordBox password = AddPasswordField("密码");
            root.Children.Add(CreateButton("注册", () => RunAsync(() => dataCoordinator.RegisterAsync(username.Text.Trim(), email.Text.Trim(), password.Password, code.Text.Trim()))));
            return;
        }

        if (signedOutMode == "reset")
        {
            TextBox email = AddTextField("邮箱");
            root.Children.Add(CreateButton("发送验证码", () => RunAsync(() => dataCoordinator.SendPasswordResetCodeAsync(email.Text.Trim()))));
            TextBox code = AddTextField("验证码");
            PasswordBox password = AddPasswordField("新密码");
            root.Children.Add(CreateButton("重置密码", () => RunAsync(() => dataCoordinator.ResetPasswordAsync(email.Text.Trim(), code.Text.Trim(), password.Password))));
            return;
        }

        PlatformLoginPreferences preferences = loginPreferencesStore.Load();
        TextBox loginEmail = AddTextField("邮箱");
        loginEmail.Text = preferences.Email;
        PasswordBox loginPassword = AddPasswordField("密码");
        loginPassword.Password = preferences.Password;
        CheckBox rememberAccount = new CheckBox { Content = "记住账号", IsChecked = preferences.RememberAccount, Margin = new Thickness(0, 4, 0, 0) };
        CheckBox rememberPassword = new CheckBox { Content = "记住密码", IsChecked = preferences.RememberPassword, Margin = new Thickness(0, 4, 0, 0) };
        root.Children.Add(rememberAccount);
        root.Children.Add(rememberPassword);
        root.Children.Add(CreateButton("登录", () => RunAsync(async () =>
        {
            string email = loginEmail.Text.Trim();
            string password = loginPassword.Password;
            PlatformOperationResult result = await dataCoordinator.LoginAsync(email, password).ConfigureAwait(true);
            if (result.Success)
            {
                loginPreferencesStore.Save(email, password, rememberAccount.IsChecked == true, rememberPassword.IsChecked == true);
            }

            return result;
        })));
    }

    private void BuildSignedIn(PlatformAccountSession session)
    {
        root.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(session.Username) ? session.Email : session.Username, FontSize = 18, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = $"{session.Email}  ·  账号 {session.AccountNumber}", Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 8) });
        root.Children.Add(CreateButton("退出登录", () => RunAsync(dataCoordinator.SignOutAsync)));

        AddSection("登录设备");
        StackPanel devices = new StackPanel();
        root.Children.Add(CreateButton("查看登录设备", () => LoadDevicesAsync(devices)));
        root.Children.Add(devices);
        root.Children.Add(CreateButton("全部设备下线", () => RunAsync(dataCoordinator.LogoutAllAsync)));

        AddSection("修改用户名");
        TextBox username = AddTextField("新用户名");
        root.Children.Add(CreateButton("保存用户名", () => RunAsync(() => dataCoordinator.ChangeUsernameAsync(username.Text.Trim()))));

        AddSection("修改密码");
        PasswordBox currentPassword = AddPasswordField("当前密码");
        root.Children.Add(CreateButton("发送验证码", () => RunAsync(() => dataCoordinator.SendPasswordChangeCodeAsync(currentPassword.Password))));
        TextBox passwordCode = AddTextField("验证码");
        PasswordBox newPassword = AddPasswordField("新密码");
        root.Children.Add(CreateButton("保存密码", () => RunAsync(() => dataCoordinator.ChangePasswordAsync(currentPassword.Password, newPassword.Password, passwordCode.Text.Trim()))));

        AddSection("修改邮箱");
        TextBox newEmail = AddTextField("新邮箱");
        PasswordBox emailPassword = AddPasswordField("当前密码");
        root.Children.Add(CreateButton("发送验证码", () => RunAsync(() => dataCoordinator.SendEmailChangeCodeAsync(newEmail.Text.Trim(), emailPassword.Password))));
        TextBox emailCode = AddTextField("验证码");
        root.Children.Add(CreateButton("保存邮箱", () => RunAsync(() => dataCoordinator.ChangeEmailAsync(emailPassword.Password, newEmail.Text.Trim(), emailCode.Text.Trim()))));
    }

    private async Task LoadDevicesAsync(StackPanel devices)
    {
        IsEnabled = false;
        try
        {
            PlatformOperationResult<PlatformAccountSecurityData> result = await dataCoordinator.GetAccountSecurityAsync().ConfigureAwait(true);
            devices.Children.Clear();
            if (!result.Success)
            {
                notificationService?.ShowWarning(result.Message);
                return;
            }

            foreach (PlatformAccountSessionSummary device in result.Value.Sessions)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                if (!device.Current)
                {
                    Button revoke = CreateButton("移除", () => RunAsync(async () =>
                    {
                        PlatformOperationResult revoked = await dataCoordinator.RevokeSessionAsync(device.SessionId).ConfigureAwait(true);
                        if (revoked.Success)
                        {
                            devices.Children.Remove(row);
                        }

                        return revoked;
                    }));
                    DockPanel.SetDock(revoke, Dock.Right);
                    row.Children.Add(revoke);
                }

                row.Children.Add(new TextBlock
                {
                    Text = $"{device.DeviceName}{(device.Current ? "（当前设备）" : string.Empty)}  ·  最近使用 {device.LastSeenAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}",
                    VerticalAlignment = VerticalAlignment.Center
                });
                devices.Children.Add(row);
            }
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private async Task RunAsync(Func<Task<PlatformOperationResult>> operation)
    {
        IsEnabled = false;
        try
        {
            PlatformOperationResult result = await operation().ConfigureAwait(true);
            if (result.Success)
            {
                notificationService?.ShowSuccess(string.IsNullOrWhiteSpace(result.Message) ? "操作成功。" : result.Message);
            }
            else
            {
                notificationService?.ShowWarning(result.Message);
            }
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void AddSection(string title)
    {
        root.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 2) });
    }

    private TextBox AddTextField(string label)
    {
        root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
        TextBox textBox = new TextBox { Padding = new Thickness(4) };
        root.Children.Add(textBox);
        return textBox;
    }

    private PasswordBox AddPasswordField(string label)
    {
        root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
        PasswordBox passwordBox = new PasswordBox { Padding = new Thickness(4) };
        root.Children.Add(passwordBox);
        return passwordBox;
    }

    private static Button CreateButton(string text, Func<Task> onClick)
    {
        Button button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += async (sender, args) => await onClick().ConfigureAwait(true);
        return button;
    }
}
