using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>Sends one JSON reply to the recording client; bExitAfterOut ends the recording.</summary>
    delegate void OutputEventHandler(string s, bool bExitAfterOut);

    enum RecordStatus
    {
        Stopped = 0,
        Started = 1,
        Entered_IE = 2,
    }

    /// <summary>
    /// The "Method" names of the /Recorder protocol. 0 names no command, and Recorder takes it as
    /// stop. AutoRecord streams every click, right click and key (command 1, which
    /// CONTEXTMENUOPENING and KEYDOWN also name), StepRecordText waits for highlighted text
    /// (UIR_MSG_RECORD_STOP) and StepRecordScreenRect records a dragged screen rectangle (1537).
    /// </summary>
    enum RecordCommands
    {
        AutoRecord = 1,
        ProcessId = 2,
        FindExtractPattern = 3,
        GetHtmlTableInfo = 4,
        ExtractDataByPattern = 5,
        ITEM_SELECTEDCHANGED = 6,
        PRINT_IMAGE = 7,
        PRINT_RECT = 8,
        PRINT_TEXT = 9,
        SELECT_TEXT = 10,
        CONTEXTMENUOPENING = AutoRecord,
        KEYDOWN = AutoRecord,
        LBUTTONDOWN = 0x201,
        RBUTTONDOWN = 0x204,
        StepRecordText = DeputyServer.UIR_MSG_RECORD_STOP,
        Language = DeputyServer.UIR_MSG_LANG_SWITCH,
        StepRecordScreenRect = 1537,
        StepRecordOCR = 1538,
        StepRecordImage = 1539,
        StepRecordWindow = 1540,
    }

    /// <summary>
    /// One recording request: its command, where a capture is saved, the actions still to record
    /// and the reply, which starts with the request's ReqId and Method.
    /// </summary>
    struct RecordMessage
    {
        public int command;
        public string capSavePath;
        public JObject result;
        public List<string> actions;

        public RecordMessage(JToken reqId, int command, string capSavePath)
        {
            this.command = command;
            this.capSavePath = capSavePath;
            result = new JObject();
            result["ReqId"] = reqId;
            // Command 1 has several names, of which Enum.GetName may give any.
            result["Method"] = command == (int)RecordCommands.AutoRecord ? nameof(RecordCommands.AutoRecord) : Enum.GetName(typeof(RecordCommands), command);
            actions = new List<string>();
        }
    }
}
