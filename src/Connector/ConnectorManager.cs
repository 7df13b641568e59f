/*
 * Caches one CytatorSqlConnector per type, keyed by the type and guarded by a lock on the
 * dictionary itself. A cache miss builds the connector from a new instance of that type.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace CoreLibrary.Connector
{	
	internal static class ConnectorManager
	{
        private static Dictionary<Type, CytatorSqlConnector> _connectionForType = new Dictionary<Type, CytatorSqlConnector>();

        public static CytatorSqlConnector Get<T>()
        {
            return Get(typeof(T));
        }
        
        public static CytatorSqlConnector Get(Type currentType)
        {
            // This read takes the same lock as the Add below, so it cannot race with it.
            lock (_connectionForType)
                if (_connectionForType.ContainsKey(currentType))
                    return _connectionForType[currentType];

            // The true argument allows a non-public parameterless constructor, such as the
            // protected one on SqlLog.
            Object candidateObject = Activator.CreateInstance(currentType, true);

            CytatorSqlConnector cn = null;

            // A type that does not implement ISqlConnection gives null and is never cached, so
            // each call instantiates it again.
            if (candidateObject is Core.ISqlConnection)
            {
                cn = ((Core.ISqlConnection)candidateObject).GetConnector();

                lock (_connectionForType)
                {
                    // Checked again because two threads can both miss; the later one drops its own
                    // connector and returns the stored one.
                    if (!_connectionForType.ContainsKey(currentType))
                        _connectionForType.Add(currentType, cn);
                    else
                        cn = _connectionForType[currentType];
                }
            }

            return cn;
        }
	}
}
