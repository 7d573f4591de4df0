/*
 * Drives the variable engine through VariableEngineManager, one engine per ID. The constructor
 * starts the manager and creates an engine under a fresh GUID, and Dispose stops the manager, so
 * each test works on its own engine. The helpers build VariableConstruct objects and load them
 * into that engine. The tests cover %name% expansion with constants and the %% escape, and
 * parameter updates that later expressions can see. They also cover how unknown names are
 * reported, and a base64 save and load into a second engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.VariableEngine
{
    /// <summary>
    /// The variable engine as RunningWorkFlowInstance drives it, through VariableEngineManager.
    /// </summary>
    public class VariableEngineManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own manager and engine
        /// ID.
        /// </summary>
        private readonly VariableEngineManager m_Manager = new VariableEngineManager();
        private readonly string m_ID = Guid.NewGuid().ToString();

        public VariableEngineManagerTests()
        {
            m_Manager.Start();
            // Every call below addresses the engine by m_ID, so creation has to succeed here.
            Assert.True(m_Manager.CreateAndInitializeVariableEngine(m_ID));
        }

        public void Dispose()
        {
            m_Manager.Stop();
        }

        /// <summary>
        /// With the defaults this builds a plain text variable; the property name InitalValue is
        /// used as it stands.
        /// </summary>
        private static VariableConstruct Variable(string Name, string InitialValue, GlobalDataType DataType = GlobalDataType.Variable, VariableType Type = VariableType.TextType)
        {
            VariableConstruct theVariable = new VariableConstruct();
            theVariable.Name = Name;
            theVariable.InitalValue = InitialValue;
            theVariable.DataType = DataType;
            theVariable.VariableType = Type;
            return theVariable;
        }

        private void CreateVariables(params VariableConstruct[] Variables)
        {
            // The variable definitions travel in the ArrayList; the VariableListDataConstruct is
            // passed empty.
            m_Manager.CreateVariablesInEngine(m_ID, new ArrayList(Variables), new VariableListDataConstruct());
        }

        [Fact]
        public void NextItemSeesTheVariablesThePreviousItemSet()
        {
            ConstantConstruct theConstant = new ConstantConstruct();
            theConstant.Name = "Site";
            theConstant.Value = "Lab";
            // The constant is created before the variables so that Greeting's %Site% can resolve
            // when it is initialized.
            m_Manager.CreateServerConstants(m_ID, new ArrayList { theConstant });
            CreateVariables(Variable("Greeting", "Run %Counter% at %Site%"), Variable("Counter", "7", Type: VariableType.NumberType));
            // %Greeting% expands to "Run %Counter% at %Site%", which resolves to 7 and Lab, and %%
            // gives a literal %, so the result is "Run 7 at Lab, 100%".
            Assert.Equal("Run 7 at Lab, 100%", m_Manager.EvaluateComplexExpression(m_ID, "%Greeting%, 100%%"));

            // AMTask.Result was never declared, yet the expression below finds it, so
            // UpdateParameters adds names as well as changing them.
            m_Manager.UpdateParameters(m_ID, new Dictionary<string, string> { { "Counter", "12" }, { "AMTask.Result", "0" } });

            string theError = string.Empty;
            int theErrorNumber = 0;
            // Results come back as the strings "true" or "false", with errors reported through the
            // ref parameters; theError stays empty on success.
            Assert.Equal("true", m_Manager.EvaluateExpression(m_ID, "Counter > 9", ref theError, ref theErrorNumber));
            Assert.Equal(string.Empty, theError);
            Assert.Equal("true", m_Manager.EvaluateExpression(m_ID, "AMTask.Result = 0", ref theError, ref theErrorNumber));
        }

        [Fact]
        public void UnknownVariableTakesTheCallersErrorPath()
        {
            string theError = string.Empty;
            int theErrorNumber = 0;
            // An unknown name during evaluation yields "false", a message and -1 rather than an
            // exception.
            Assert.Equal("false", m_Manager.EvaluateExpression(m_ID, "Missing = 1", ref theError, ref theErrorNumber));
            Assert.Equal("Variable or function does not exist", theError);
            Assert.Equal(-1, theErrorNumber);

            // During variable creation, the same unknown reference instead throws a plain
            // Exception with a fixed message.
            Exception theException = Assert.Throws<Exception>(() => CreateVariables(Variable("Greeting", "Hello %Missing%")));
            Assert.Equal("Problem initializing Shared Variables", theException.Message);
        }

        [Fact]
        public void SharedVariablesSurviveSaveAndLoad()
        {
            // Covers three kinds with empty initial values: a number variable, an array and a
            // dataset.
            CreateVariables(Variable("Counter", "", Type: VariableType.NumberType), Variable("Names", "", GlobalDataType.Array), Variable("Rows", "", GlobalDataType.Dataset));
            m_Manager.UpdateParameters(m_ID, new Dictionary<string, string> { { "Counter", "3" } });
            string theSaved = m_Manager.GetBase64Serialization(m_ID);

            string theOtherID = Guid.NewGuid().ToString();
            Assert.True(m_Manager.CreateAndInitializeVariableEngine(theOtherID));
            // Loads the saved state into a separate, freshly created engine.
            m_Manager.SetBase64Serialization(theOtherID, theSaved);

            Assert.Equal("3", m_Manager.GetVariableValue(theOtherID, "Counter"));
            Assert.Equal(m_Manager.GetNameValuePairs(m_ID), m_Manager.GetNameValuePairs(theOtherID));
            // Serializing again gives the identical string, so saving and loading round-trips
            // exactly.
            Assert.Equal(theSaved, m_Manager.GetBase64Serialization(theOtherID));
        }
    }
}
