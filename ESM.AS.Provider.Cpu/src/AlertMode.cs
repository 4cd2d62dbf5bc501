namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// How CpuAlert.SendLoadAlert writes an alert.
    /// </summary>
    internal enum AlertMode
    {
        /// <summary>Not written.</summary>
        None,
        /// <summary>Written to the event log only.</summary>
        EventLog,
        /// <summary>Reported to every destination.</summary>
        All,
    }
}
