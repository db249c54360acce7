using System;
using System.Runtime.InteropServices;

using pelterel;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using EnvDTE;
using System.ComponentModel.Design;

namespace pelterel.Valviza.Design
{
  // --- Регистрация пакета, обрабатываемого на уровне платформы VSPackage

  [ComVisible(true)]
  [PackageRegistration(UseManagedResourcesOnly = true)]
  [ProvideToolWindowVisibility(typeof(ValvizaDesignerPane), "f1536ef8-92ec-443c-9ed7-fdadf150da82")]

  // --- Регистрация раздела меню для временных панелей

  // Тип панели, начальное положения и размер панели по умолчанию
  [ProvideToolWindow(typeof(ValvizaDesignerPane),
    PositionX = 250, PositionY = 250, Width = 160, Height = 180, Transient = true)]

  // Таблица разделов
  [ProvideMenuResource(1000, 1)]

  [Guid("6576F90D-BACC-4652-A5B8-29C5FDCF2843")]
  internal class PackageToolWindow : Package
  {
    public PackageToolWindow()
    {
    }

    #region Реализация Package

    /// <summary>
    /// Initialization of the package
    /// </summary>
    protected override void Initialize()
    {
      base.Initialize();

      // Инициализируем глобальный сервис платформы, бэккер интерфейс
      Helper.ServiceProvider = this;

      // Инициализируем драйвер IDE
      Helper.IDE = Helper.ServiceProvider.GetService(typeof(DTE)) as DTE;

      // Command id 8194 in the package command set must match the id declared in the menu
      // resource.
      CommandID cmdDynaWnd = new CommandID(GuidsList.guidClientCmdSet, 8194);
      DefineCommandHandler(ShowDynamicWindow, cmdDynaWnd);
    }

    #region Обработчики

    internal OleMenuCommand DefineCommandHandler(EventHandler handler, CommandID id)
    {
      OleMenuCommand oleCmd = null;

      // Commands are not registered once the package is being torn down; null is then returned.
      if (!this.Zombied)
      {
        // The menu service is looked up once and cached for later registrations.
        if (menuService == null)
          menuService = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

        if (menuService != null)
        {
          oleCmd = new OleMenuCommand(handler, id);
          menuService.AddCommand(oleCmd);
        };
      };

      return oleCmd;
    }

    /// <summary>
    /// Обработка события вызова "динамического окна"
    /// </summary>
    /// <param name="sender">Событие обработчика</param>
    /// <param name="e">Параметры события обработчика</param>
    private void ShowDynamicWindow(object sender, EventArgs e)
    {
      // Получить окно
      ToolWindowPane window = this.FindToolWindow(typeof(ValvizaDesignerPane), 0, true);
      if (window == null)
        throw new COMException("Не удалось создать визуальную панель.");

      // Проверить на пустую ссылку
      IVsWindowFrame windowFrame = window.Frame as IVsWindowFrame;
      if (windowFrame == null)
        throw new COMException("Не удалось создать фрейм панели.");

      // Отобразить окно
      ErrorHandler.ThrowOnFailure(windowFrame.Show());
    }

    #endregion

    #endregion

    /// <summary>
    /// Filled lazily by DefineCommandHandler.
    /// </summary>
    OleMenuCommandService menuService;
  }
}
