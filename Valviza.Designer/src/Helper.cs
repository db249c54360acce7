using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Windows;
using System.Windows.Controls;

using EnvDTE;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Application = System.Windows.Application;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Вспомогательные ресурсы для создания дизайнера
  /// </summary>
  static class Helper
  {
    /// <summary>
    /// Описание заголовка окна проектирования по умолчанию
    /// </summary>
    public static string ValvizaDesignerCaption = "Valviza.Net";

    /// <summary>
    /// Инициализация визуального контроллера
    /// </summary>
    private static Microsoft.VisualStudio.Shell.SelectionContainer _selectionContainer = null;

    /// <summary>
    /// Инициализация контроллера отслеживания событий выбора текущих элементов разработчиком в визуальном доме
    /// </summary>
    private static ITrackSelection _trackSelection = null;

    /// <summary>
    /// Получение/задание окна проектирования
    /// </summary>
    public static ToolWindowPane DesignerPane
    { get; set; }

    /// <summary>
    /// Получить/задать поставщика сервиса платформы
    /// </summary>
    public static IServiceProvider ServiceProvider
    { get; set; }

    /// <summary>
    /// Получить/задать интерфейс драйвера IDE
    /// </summary>
    public static DTE IDE
    { get; set; }

    /// <summary>
    /// Получить текущее решение в IDE
    /// </summary>
    public static EnvDTE.Solution CurrentSolution
    { get { return IDE.Solution; } }

    /// <summary>
    /// Получить проекты текущего решения IDE
    /// </summary>
    public static List<VSProject> CurrentProjects
    {
      get
      {
        // Builds a fresh list of wrappers on every read, so callers get a snapshot and changes to
        // the list never reach the solution.
        List<VSProject> projects = new List<VSProject>();
        // Reads through CurrentSolution, so IDE must already be set by package initialization or
        // this throws.
        foreach (EnvDTE.Project project in CurrentSolution.Projects)
          projects.Add(new VSProject(project));

        return projects;
      }
    }

    /// <summary>
    /// Получить/задать контролер отслеживания событий взаимодействия с Properties Window
    /// </summary>
    public static ITrackSelection TrackSelection
    {
      get { return _trackSelection; }
      // A new container is made on each assignment, so assigning again drops whatever selection
      // the previous container held.
      set
      {
        // Проверить на null
        if (value == null)
          throw new ArgumentNullException("Не удалось создать котролер отслеживания событий взаимодействия с Properties Window");

        // Инициализируем визуальный контроллер
        _selectionContainer = new Microsoft.VisualStudio.Shell.SelectionContainer();

        // Сохраняем ссылку на интерфейс patform
        _trackSelection = value;

        // Обнулить выбираморые им объекты
        _selectionContainer.SelectableObjects = null;

        // Обнулить отображаемые им объекты
        _selectionContainer.SelectedObjects = null;

        // Заполнить выбираемыми и отображаемыми им объектами
        _trackSelection.OnSelectChange(_selectionContainer);
      }
    }

    /// <summary>
    /// Поиск элемента по его идентификатору
    /// </summary>
    /// <param name="root">Корневой элемент</param>
    /// <param name="uid">Идентификатор объекта</param>
    /// <returns>Объект или пустую ссылку</returns>
    public static UIElement GetByUid(DependencyObject root, string uid)
    {
      // Depth-first search over the logical tree; returns the first match in child order, or null
      // when nothing matches or root has no children.
      UIElement result = null;

      foreach (object logChild in System.Windows.LogicalTreeHelper.GetChildren(root))
      {
        // Пропустить объекты, не являющиеся элементами визуального дерева
        UIElement element = logChild as UIElement;
        // Non-UIElement children are skipped together with their subtrees, so an element below
        // such a child is never found.
        if (element == null) continue;

        if (element.Uid == uid)
        {
          result = element;
          break;
        }
        else
        {
          // Recursing before moving to the next sibling means a deep match under an earlier child
          // wins over a shallow match under a later one.
          result = GetByUid(element, uid);
          if (result != null)
            break;
        }
      }

      return result;
    }

    /// <summary>
    /// Получить дерево файлов проекта
    /// </summary>
    public static List<string> GetProjectFilesTree(ProjectItems items)
    {
      List<string> files = new List<string>();
      foreach (ProjectItem item in items)
      {
        // Only physical files are collected; folders and other kinds are skipped entirely,
        // including anything nested under them.
        switch (item.Kind)
        {
          case EnvDTE.Constants.vsProjectItemKindPhysicalFile:
            {
              // FileCount is a short index into get_FileNames; empty or whitespace names are
              // dropped, and only the file name is kept, so equal names from different folders
              // appear twice.
              for (short i = 0; i < item.FileCount; i++)
              {
                string filename = Path.GetFileName(item.get_FileNames(i));

                if (!string.IsNullOrWhiteSpace(filename))
                  files.Add(filename);
              };

              // Nested items under a file (for example dependent files) are added after the file's
              // own names.
              files.AddRange(GetProjectFilesTree(item.ProjectItems));
            } break;
        };
      };

      return files;
    }

    /// <summary>
    /// Обработка события перехода на страницу подтверждения
    /// </summary>
    /// <param name="panel">Панель текущей мастер страницы</param>
    /// <param name="current">Текущая мастер страница</param>
    /// <param name="next">Следующая мастер страница</param>
    /// <param name="skipPageHandler">Событие пропуска страницы визарда бэккера</param>
    public static void MasterPageNext(Panel panel, IModelMasterPage current, IModelMasterPage next, EventHandler skipPageHandler)
    {
      // Установить обработчик пропуска страниц
      if (skipPageHandler != null)
      {
        // The handler is moved rather than copied, so only the page on display raises skip events;
        // unsubscribing a handler that was never attached does nothing.
        current.SkipPage -= skipPageHandler;
        next.SkipPage += skipPageHandler;
      };

      // Предварительно передать данные
      next.Data = current.Data;

      // Установить ссылку на ведущую страницу (предыдущую модель)
      next.BackPage = current;

      // Отобразить страницу
      panel.Children.Clear();
      // The page is cast to UIElement, so every IModelMasterPage passed here must also be a
      // UIElement or this throws InvalidCastException.
      panel.Children.Add((UIElement)next);
    }

    /// <summary>
    /// Обработка события перехода на предыдущую страницу
    /// </summary>
    public static void MasterPageBack(Panel panel, IModelMasterPage current, EventHandler skipPageHandler)
    {
      // Удалить обработчик пропуска страниц
      if (skipPageHandler != null)
      {
        current.SkipPage -= skipPageHandler;
        // Relies on BackPage having been set by MasterPageNext; on the first page BackPage is null
        // and this throws.
        current.BackPage.SkipPage += skipPageHandler;
      };

      // Отобразить страницу
      panel.Children.Clear();
      panel.Children.Add((UIElement)current.BackPage);
    }

    /// <summary>
    /// Обновление заголовка дизайнера
    /// </summary>
    /// <param name="model">Текущая модель данных</param>
    public static void RefreshDesignerPaneCaption(Model model)
    {
      string caption;
      // A trailing asterisk marks unsaved changes, for example "Orders.sxm*".
      if (model != null)
        caption = XString.Values("{0}{1}", model.Design.Filename_Model, ((IXmlItem)model).HasChanges ? "*" : "");
      else
        caption = ValvizaDesignerCaption;

      // Записать новый заголовок, если изменился
      if (caption != DesignerPane.Caption)
        DesignerPane.Caption = caption;
    }

    /// <summary>
    /// Обработка события изменения текущего проектируемого объекта в дизайнере
    /// </summary>
    /// <param name="selected">Текущий объект дизайнера метаданных</param>
    public static void DesignerSelectionChanged(object selected)
    {
      ArrayList selArray = new ArrayList();

      if (selected != null)
      {
        object descriptor = null;

        // Designed types can supply a descriptor for the grid; when they give null the object
        // itself is shown instead.
        if (selected is IDesignedType)
          descriptor = ((IDesignedType)selected).CurrentDescriptor;

        if (descriptor == null)
          descriptor = selected;

        if (descriptor != null)
          selArray.Add(descriptor);
      };

      // The same list serves as both selected and selectable objects, so the Properties window
      // lists only the current object; a null selection sends an empty list and clears the window.
      _selectionContainer.SelectedObjects = selArray;
      _selectionContainer.SelectableObjects = selArray;
      // Uses the container made by the TrackSelection setter, so that setter must run before the
      // first selection change.
      TrackSelection.OnSelectChange(_selectionContainer);
    }

    public static void ShowError(string subject, Exception error)
    {
      try
      {
        // If the error window itself fails, the fallback is a plain message box, so at least a
        // report is always attempted.
        ErrorWindow.Show(error, subject, ModelDesigner.PresentPanel, null);
      }
      catch (Exception ex)
      {
        ShowCriticalError("Диалог отправки ошибки", ex);
      };
    }

    public static void ShowCriticalError(string subject, Exception error)
    {
      // Shows the full exception text, including inner exceptions and stack.
      MessageBox.Show(XString.Values("Произошла совершенно критическая ошибка: {0}", error.ToString()),
        subject, MessageBoxButton.OK, MessageBoxImage.Hand);
    }

    #region Обработчики событий

    /// <summary>
    /// Обработка события закрытия окна ErrorWindow
    /// </summary>
    /// <param name="sender">Объект вызвавший событие</param>
    /// <param name="e">Аргументы события</param>
    internal static void FeedbackWindow_Closed(object sender, EventArgs e)
    {
      try
      {
        // Direct cast: only FeedbackWindow instances may be subscribed here.
        FeedbackWindow wnd = (FeedbackWindow)sender;

        // Any value, true or false, counts as a reply to send; only a window closed with no result
        // sends nothing.
        if (wnd.DialogResult.HasValue)
        {
          // Without a user address, the message is sent as if from the support address itself.
          string from = string.IsNullOrWhiteSpace(wnd.Email) ? "support@feedback.example" : wnd.Email;
          string to = "support@feedback.example";
          string sbj = wnd.FeedType + ": " + wnd.Subject;
          string body = wnd.UserName + Environment.NewLine +
            (string.IsNullOrWhiteSpace(wnd.Email) ? "" : wnd.Email + Environment.NewLine) +
            wnd.FeedText + Environment.NewLine;
          if (wnd.Error != null)
            body +=
              "exception:" + Environment.NewLine +
              "Message: " + wnd.Error.Message + Environment.NewLine +
              "Stack: " + wnd.Error.StackTrace.ToString() + Environment.NewLine;

          switch (wnd.SendType)
          {
            // Отправить письмо через SMTP-сервер
            case FeedbackWindow.SendTypes.InternalMail:
              {
                // Такими данными я сам не хотел бы обладать
                string smtpHost = "smtp.gmail.com";
                int port = 25;
                string user = "<SMTP_USER>";
                string password = "<SMTP_PASSWORD>";
                // The password is copied char by char into a SecureString because
                // NetworkCredential accepts that form.
                SecureString pass = new SecureString();
                foreach (char ch in password)
                  pass.AppendChar(ch);

                SmtpClient smtp = new SmtpClient(smtpHost, port);
                smtp.Credentials = new NetworkCredential(user, pass);
                MailMessage msg = new MailMessage(from, to, sbj, body);

                smtp.EnableSsl = true;
                // Send is synchronous and blocks the UI thread until the server answers or throws;
                // errors go to the catch below.
                smtp.Send(msg);

                MessageBox.Show("Сообщение успешно отправлено разработчикам", "Обратная связь",
                  MessageBoxButton.OK, MessageBoxImage.Information);
              }; break;

            // Отправить письмо через системный клиент
            case FeedbackWindow.SendTypes.ExternalMail:
              {
                // Double quotes are replaced and line breaks become "> " so the text stays on one
                // line of the mailto link; the values are URL-encoded, so '&', '#' or '?' in them
                // stay text.
                string url = XString.Values("mailto:{0}?subject={1}&body={2}", to,
                  Uri.EscapeDataString(sbj.Replace('"', '\'')),
                  Uri.EscapeDataString(body.Replace('"', '\'').Replace(Environment.NewLine, "> ")));
                // Opens the system's default mail handler for the mailto link.
                System.Diagnostics.Process.Start(url);
              } break;
          };
        };
      }
      catch (Exception ex)
      {
        // Send failures go through ShowError, which falls back to a message box if the error
        // window fails too.
        ShowError("Отправка сообщения разработчиками", ex);
      };
    }

    #endregion
  }
}
