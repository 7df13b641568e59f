/*
 * A contract that exposes an object name, a Guid id and a property-change check.
 */
using System;

namespace CoreLibrary.BusinessHistory.Core
{
    public interface IHistoryLogging
    {
        string HistoryLogObjectName { get; }
        Guid HistoryLogId { get; }
        bool HasChangedProperty();
    }
}
