namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Соединение с текущим соервером.
  /// </summary>
  internal class Connection
  {
    /// <summary>
    /// Провайдер БД.
    /// </summary>
    public DbProviders DbProvider{get;set;}
    /// <summary>
    /// Сервер.
    /// </summary>
    public string Server{get;set;}
    /// <summary>
    /// База данных.
    /// </summary>
    public string Database{get;set;}
    /// <summary>
    /// Защищенное соединение.
    /// </summary>
    public bool IntegratedSecurity{get;set;}
    /// <summary>
    /// Имя пользователя.
    /// </summary>
    public string User{get;set;}
    /// <summary>
    /// Пароль.
    /// </summary>
    public string Password{get;set;}
    /// <summary>
    /// Конструктор.
    /// </summary>
    public Connection()
    {
    }
    /// <summary>
    /// Возвращает код хеша объекта
    /// </summary>
    /// <returns>Код хеша объекта</returns>
    public override int GetHashCode()
    {
      // Server and Database are hashed as Equals compares them, ignoring case, so equal
      // connections give equal codes.
      return System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(Server ?? string.Empty) ^ System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(Database ?? string.Empty);
    }
    /// <summary>
    /// Определяет является ли текущий объект идентичен указанному
    /// </summary>
    /// <param name="obj">Объект с которым производится сравнение</param>
    /// <returns>True - объекты идентичны, иначе False</returns>
    public override bool Equals(object obj)
    {
      // Если объекты примерно похожи (тоесть если это одинаковый объект)
      bool resume = base.Equals(obj); 
      // The same instance is equal at once. Otherwise the fields are compared, and an object that
      // is not a Connection is never equal.
      if (!resume)
      {
        Connection cmp = obj as Connection;
        if (cmp!=null)
        {
          // All string comparisons ignore case, Password included, so "Abc" and "abc" match.
          resume = DbProvider==cmp.DbProvider && string.Compare(Server, cmp.Server, true)==0;
          if (resume)
          {
            resume = string.Compare(Database, cmp.Database, true)==0;
          }
          if (resume)
          {
            resume = IntegratedSecurity==cmp.IntegratedSecurity;
          }
          // User and Password are compared only when IntegratedSecurity is off. With it on,
          // connections that differ only in user or password are equal.
          if (resume && !IntegratedSecurity)
          {
            resume = string.Compare(User, cmp.User, true)==0;
            if (resume)
            {
              resume = string.Compare(Password, cmp.Password, true)==0;
            }
          }
        }
      }
      // Вернуть результат
      return resume;
    }
  }
}
