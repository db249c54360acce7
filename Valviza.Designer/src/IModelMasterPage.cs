using System;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Страница мастера: модели, добавления сущностей или процедур
  /// </summary>
  internal interface IModelMasterPage
  {
    /// <summary>
    /// Получить/задать обработчик пропуска страницы
    /// </summary>
    EventHandler SkipPage { get; set; }

    /// <summary>
    /// Получить/задать предыдущую страницу
    /// </summary>
    IModelMasterPage BackPage { get; set; }

    /// <summary>
    /// Получить/задать данные мастера
    /// </summary>
    ModelMasterData Data { get; set; }

    /// <summary>
    /// Страница заполнена верно
    /// </summary>
    bool IsValid { get; }

    /// <summary>
    /// Действие перед переходом на следующую страницу
    /// </summary>
    /// <returns>True - переход разрешен</returns>
    bool BeforeNext();

    /// <summary>
    /// Действие перед переходом на предыдущую страницу
    /// </summary>
    void BeforeBack();
  }
}
