/*
 * Collects a new employee's details, or edits an existing one, and validates them in a modal
 * dialog; it doesn't save anything itself. The constructor builds the role list from the acting
 * user's role and, in edit mode, fills the fields from the edited user and locks login and
 * password. CreateClick runs the checks in order and stops at the first failure, whose message
 * goes to the Error text. On success it stores the CreateUserRequest in PendingRequest and closes
 * with DialogResult true, so the caller saves the request after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Braverio.Identity;

namespace BraveRio.Desktop
{
    public partial class CreateUserWindow : Window
    {
        /// <summary>
        /// Used only in edit mode, to list users for the duplicate e-mail check.
        /// </summary>
        private readonly IIdentityService identity;
        private readonly User administrator;
        /// <summary>
        /// When null, the window creates a user; otherwise it edits this user, which changes the
        /// captions, the validation and whether a password is sent.
        /// </summary>
        private readonly User existingUser;

        public User CreatedUser { get; private set; }

        /// <summary>
        /// Set only after all checks pass, just before the dialog closes with DialogResult true;
        /// otherwise it stays null.
        /// </summary>
        public CreateUserRequest PendingRequest { get; private set; }

        public CreateUserWindow(IIdentityService service, User currentUser, User userToEdit = null)
        {
            InitializeComponent();
            identity = service;
            administrator = currentUser;
            existingUser = userToEdit;
            // Roles are plain id/label pairs; the combo binds Id as SelectedValue and shows Name.
            // Director and Administrator are offered only when the acting user is
            // ChiefAdministrator, or below as the edited user's own role.
            var roles = new List<RoleChoice>
            {
                new RoleChoice("Appraiser", "Оценщик"),
                new RoleChoice("SeniorAppraiser", "Старший оценщик"),
                new RoleChoice("Manager", "Руководитель")
            };
            if (currentUser.RoleId == "ChiefAdministrator")
            {
                roles.Add(new RoleChoice("Director", "Директор"));
                roles.Add(new RoleChoice("Administrator", "Администратор"));
            }

            Role.ItemsSource = roles;
            // Preselects the first entry, Appraiser, for a new user; edit mode replaces it by
            // value below.
            Role.SelectedIndex = 0;
            // Matches the 1900-01-01 lower bound that CreateClick enforces.
            BirthDate.DisplayDateStart = new System.DateTime(1900, 1, 1);
            BirthDate.DisplayDate = System.DateTime.Today;

            if (existingUser != null)
            {
                Title = "Редактирование пользователя · Компас оценка";
                Heading.Text = "Редактирование пользователя";
                Subtitle.Text = existingUser.FullName + " · изменения будут сохранены на сервере";
                SaveCaption.Text = "Сохранить";
                PasswordLabel.Text = "ПАРОЛЬ";
                ConfirmationLabel.Text = "ПОВТОР ПАРОЛЯ";
                PasswordHint.Text = "Логин и пароль изменяются отдельными безопасными действиями в списке сотрудников.";
                LastName.Text = existingUser.LastName;
                FirstName.Text = existingUser.FirstName;
                MiddleName.Text = existingUser.MiddleName;
                BirthDate.SelectedDate = existingUser.BirthDate;
                Phone.Text = existingUser.Phone;
                JobTitle.Text = existingUser.JobTitle;
                Department.Text = existingUser.Department;
                Email.Text = existingUser.Email;
                UserName.Text = existingUser.UserName;
                // The login and password boxes are locked in edit mode; both password boxes stay
                // empty, so the match check in CreateClick passes.
                UserName.IsEnabled = false;
                Password.IsEnabled = false;
                Confirmation.IsEnabled = false;
                if (!roles.Any(x => x.Id == existingUser.RoleId))
                {
                    // Added only when the edited user's role is not offered above (a chief
                    // administrator, or a director or administrator edited by an administrator who
                    // is not chief), so SelectedValue below can match its RoleId; without it the
                    // combo would show no selection.
                    roles.Insert(0, new RoleChoice(existingUser.RoleId, SystemRoles.Russian(existingUser.RoleId)));
                }

                // The combo already has the list as its ItemsSource, and a plain List raises no
                // change notice, so the insert above shows up only after this refresh.
                Role.Items.Refresh();
                Role.SelectedValue = existingUser.RoleId;
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Closing with false tells the caller to ignore PendingRequest.
            DialogResult = false;
            Close();
        }

        private void CreateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the previous message, so only the newest failure is shown.
                Error.Text = "";
                if (Password.Password != Confirmation.Password)
                {
                    throw new System.ArgumentException("Пароли не совпадают.");
                }

                // Rejects today as well as future dates; an empty date skips both date checks.
                if (BirthDate.SelectedDate.HasValue && BirthDate.SelectedDate.Value.Date >= System.DateTime.Today)
                {
                    throw new System.ArgumentException("Дата рождения должна быть раньше текущей даты.");
                }

                var request = new CreateUserRequest
                {
                    LastName = LastName.Text,
                    FirstName = FirstName.Text,
                    MiddleName = MiddleName.Text,
                    BirthDate = BirthDate.SelectedDate,
                    Phone = Phone.Text,
                    JobTitle = JobTitle.Text,
                    Department = Department.Text,
                    Email = Email.Text,
                    UserName = UserName.Text,
                    RoleId = Role.SelectedValue as string,
                    Password = existingUser == null ? Password.Password : null
                };
                if (string.IsNullOrWhiteSpace(request.LastName))
                {
                    throw new System.ArgumentException("Введите фамилию.");
                }

                if (string.IsNullOrWhiteSpace(request.FirstName))
                {
                    throw new System.ArgumentException("Введите имя.");
                }

                if (request.BirthDate.HasValue && request.BirthDate.Value.Date < new System.DateTime(1900, 1, 1))
                {
                    throw new System.ArgumentException("Проверьте дату рождения.");
                }

                // Counts only digits, so separators are allowed: "+7 (12) 3-4" has 5 digits and is
                // rejected, while an empty phone is accepted.
                if (!string.IsNullOrWhiteSpace(request.Phone) && request.Phone.Count(char.IsDigit) < 6)
                {
                    throw new System.ArgumentException("Проверьте номер телефона.");
                }

                if (!string.IsNullOrWhiteSpace(request.Email))
                {
                    var at = request.Email.IndexOf('@');
                    if (at < 1 || at + 2 > request.Email.Length || request.Email.IndexOf('.', at + 2) < 0)
                    {
                        throw new System.ArgumentException("Проверьте e-mail.");
                    }
                }

                if (existingUser == null)
                {
                    // The length is measured after Trim, so "  ab " fails with 2 characters.
                    if (string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Trim().Length < 3)
                    {
                        throw new System.ArgumentException("Логин должен содержать не менее 3 символов.");
                    }

                    if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 8)
                    {
                        throw new System.ArgumentException("Пароль должен содержать не менее 8 символов.");
                    }

                    PendingRequest = request;
                }
                else
                {
                    // The edited user's own record is excluded, and e-mails are compared without
                    // case, so keeping the current address is allowed. Any exception from
                    // ListUsers is also caught below and shown as the error.
                    if (!string.IsNullOrWhiteSpace(request.Email) &&
                        identity.ListUsers().Any(user => user.Id != existingUser.Id && string.Equals(user.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new System.ArgumentException("Пользователь с таким e-mail уже существует.");
                    }

                    PendingRequest = request;
                }
                // Empties the password boxes before closing; the password itself stays in
                // PendingRequest.
                Password.Clear();
                Confirmation.Clear();
                DialogResult = true;
                Close();
            }
            catch (System.Exception error)
            {
                // Every failure, whether a validation rule or a service error, keeps the window
                // open with its message shown.
                Error.Text = error.Message;
            }
        }

        /// <summary>
        /// Opens the role drop-down without a click, for tests in the same assembly.
        /// </summary>
        internal void OpenRoleSelectorForTest()
        {
            Role.IsDropDownOpen = true;
        }

        /// <summary>
        /// An id and display-name pair for the role combo. Nothing can be changed after
        /// construction, so Items.Refresh is the only way the list updates.
        /// </summary>
        private sealed class RoleChoice
        {
            public RoleChoice(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; }

            public string Name { get; }
        }
    }
}
