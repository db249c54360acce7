namespace pelterel.Valviza {

    /// <summary>
    /// Обработчик прямой синхронизации BaseItem
    /// </summary>
    /// <param name="source">Источник данных</param>
    /// <param name="destination">Получатель данных</param>
    public delegate void DirectSyncHandler(BaseModel source, BaseModel destination);
}
