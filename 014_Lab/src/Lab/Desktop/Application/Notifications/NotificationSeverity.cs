namespace Lab.Desktop.Application.Notifications;
