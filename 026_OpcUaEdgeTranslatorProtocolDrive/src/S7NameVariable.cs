namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>S7 variable</summary> 
    internal sealed record S7NameVariable(string Name, string AccessSequence, uint Softdatatype, bool HmiVisible, bool HmiAccessible, bool HmiReadonly)
    {
        #region Public Properties
        // Converts to .Net type name.
        public string TypeName => S7NameValues.TypeName(Softdatatype);
        #endregion
    }
}
