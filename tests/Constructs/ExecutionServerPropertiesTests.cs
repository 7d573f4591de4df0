using System;
using System.IO;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Constructs
{
    public class ExecutionServerPropertiesTests
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            ExecutionServerPropertiesConstruct saved = new ExecutionServerPropertiesConstruct { DataStore = DataStoreType.Oracle, ConnectionString = "Data Source=db", ExecutionServerPort = 10008, InterServerPort = 10020 };
            try
            {
                saved.SaveToXml(file);
                ExecutionServerPropertiesConstruct loaded = new ExecutionServerPropertiesConstruct();
                loaded.LoadFromXml(file);

                Assert.Equal(DataStoreType.Oracle, loaded.DataStore);
                Assert.Equal("Data Source=db", loaded.ConnectionString);
                Assert.Equal(10008, loaded.ExecutionServerPort);
                Assert.Equal(10020, loaded.InterServerPort);
                Assert.Equal(saved.ServerID, loaded.ServerID);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MissingFileKeepsTheLocalDefaults()
        {
            ExecutionServerPropertiesConstruct properties = new ExecutionServerPropertiesConstruct();
            properties.LoadFromXml(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml"));

            Assert.Equal(DataStoreType.MySQL, properties.DataStore);
            Assert.Contains("Server=127.0.0.1", properties.ConnectionString);
            Assert.Equal(9708, properties.ExecutionServerPort);
            Assert.NotEqual(properties.ExecutionServerPort + 2, properties.InterServerPort);
            Assert.NotEqual(properties.ExecutionServerPort + 4, properties.InterServerPort);
        }
    }
}
