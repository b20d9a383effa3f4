namespace data.fiscal.io
{
    /// <summary>
    /// Ação de sincronização de um objeto com a nuvem (ObjectSync.DsAction).
    /// </summary>
    public enum enSyncType
    {
        Insert,
        Update,
        Delete
    }
}
