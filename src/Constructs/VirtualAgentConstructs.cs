namespace BelveNex.Constructs.v11
{
    // Agent IDs that name no real agent. A workflow item or trigger assigned to the workflow agent
    // runs on the workflow's default agent (WorkflowPropertiesConstruct.DefaultAgentID); the
    // built-in agents run on the server itself.

    public static class WorkFlowAgentConstruct
    {
        public const string _ID = "{CC3AD52F-C1DC-4d24-B6BE-32467159C86C}";
    }

    public static class TempBuiltInScriptAgentConstruct
    {
        public const string _ID = "{BFEE2D0C-4DFD-460C-9AED-99FB953AF1C0}";
    }

    public static class BPAMoveFilesAgentConstruct
    {
        public const string _ID = "{AD6D3B9D-664E-4378-962C-66DCD57997E6}";
    }

    public static class BPALogInOutAgentConstruct
    {
        public const string _ID = "{9CCC8739-C20F-47B3-9770-2FE4542C3470}";
    }

    public static class BPASelfProcessFileShrinkAgentConstruct
    {
        public const string _ID = "{8ADB9B86-8CBB-4C9B-9194-C4EBC9210CC6}";
    }
}
