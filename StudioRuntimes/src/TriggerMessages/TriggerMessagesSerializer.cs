/*
 * Converts between recording start or stop commands and the XML text sent as UTF-8 trigger
 * packets. Deserialize looks for a CaptureStart root, then for a CaptureStop root. It rejects
 * packets whose ProcessID equals this process's ID, fills in defaults for a missing name or
 * timecode, and returns a recording input. Serialize writes the reverse, and SetActiveClip carries
 * the negation of backToLive, so a round trip restores the flag.
 */
using Entities.Persistence.Serializer;
using EntityTypes.CommandApiTypes;
using System;
using System.Security;
using System.Text;
using System.Xml;

namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesSerializer : IDataSerializer
    {
        const string CAPTURE_START_COMMAND = "CaptureStart";
        const string CAPTURE_STOP_COMMAND = "CaptureStop";

        int processID;
        /// <summary>
        /// Every deserialized command gets this frame rate; nothing in the class changes it.
        /// </summary>
        float timeFrameRate = 30;

        public TriggerMessagesSerializer(int processID) => this.processID = processID;

        public T Deserialize<T>(byte[] data) where T : class => (T)Deserialize(typeof(T), data);

        public object Deserialize(Type type, byte[] data)
        {
            var readMessage = Encoding.UTF8.GetString(data);
            XmlDocument recordingCommand = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // packet.
            recordingCommand.XmlResolver = null;
            recordingCommand.LoadXml(readMessage);
            var isStart = true;
            // On the document, only a root element named CaptureStart or CaptureStop matches;
            // isStart records which of the two was found.
            var mainNode = recordingCommand.SelectSingleNode(CAPTURE_START_COMMAND);
            if (mainNode == null)
            {
                isStart = false;
                mainNode = recordingCommand.SelectSingleNode(CAPTURE_STOP_COMMAND);
            }

            //couldn't find any needed types, exit
            if (mainNode == null) throw new XmlException("xml start or stop command is not found");

            //skip if the packet is from the same sender (we are sending from Studio)
            var pID = mainNode.SelectSingleNode("ProcessID");
            // The check is skipped when ProcessID is absent or not an integer, so such packets are
            // accepted; a packet sent by this same process is turned away by throwing.
            if (pID != null && int.TryParse(pID.Attributes["VALUE"].Value, out var senderProcessID) && senderProcessID == processID)
                throw new XmlException("packet has the same processID, will be skipped");

            //cur clip name
            var recordingName = mainNode.SelectSingleNode("Name")?.Attributes?["VALUE"].Value ?? "Clip001";

            //start - current timecode
            var timecode = mainNode.SelectSingleNode("TimeCode")?.Attributes?["VALUE"].Value ?? "00:00:00:00";

            //when finish recording - are we in play or record mode 
            var setActiveSource = mainNode.SelectSingleNode("SetActiveClip");
            // A missing or unparsable SetActiveClip leaves this false, which becomes backToLive =
            // true in the command.
            bool backToLive = false;
            if (setActiveSource != null)
                bool.TryParse(setActiveSource.Attributes["VALUE"].Value, out backToLive);

            //prepare data
            var cmd = new CommandAPIRecordingInput
            {
                filename = recordingName,
                time = timecode,
                frameRate = timeFrameRate,
                backToLive = !backToLive,
                isStart = isStart
            };
            // A false result from UpdateTimeSpan turns the packet into an exception instead of a
            // command.
            if (!cmd.UpdateTimeSpan())
                throw new Exception("timecode has a non supported value");

            return cmd;
        }

        public byte[] Serialize(Type type, object obj)
        {
            if (obj is CommandAPIRecordingInput cmd)
            {
                // A processId of zero or less falls back to the ID given to the constructor;
                // notes, description and database path are always written empty.
                return Encoding.UTF8.GetBytes(GenerateXMLCommand(cmd.isStart ? CAPTURE_START_COMMAND : CAPTURE_STOP_COMMAND, cmd.filename, cmd.time, !cmd.backToLive, "", "", "", cmd.packetId, cmd.processId > 0 ? cmd.processId : processID));
            }

            // Any object other than a recording input produces null instead of bytes.
            return null;
        }

        public byte[] Serialize<T>(T obj) where T : class => Serialize(typeof(T), obj);

        static string GenerateXMLCommand(string commandName, string recordingName, string timecode, bool setActiveClip, string notes, string description, string databasePath, int packetID, int processID)
        {
            StringBuilder sb = new StringBuilder();
            // The name passes through SecurityElement.Escape, so characters such as < or & become
            // entities; the other values are inserted as given. Each element is self-closing with
            // a VALUE attribute, the layout Deserialize reads back.
            sb.Append("<" + commandName + ">")
                .Append("<TimeCode VALUE=\"" + timecode + "\"/>")
                .Append("<Name VALUE=\"" + SecurityElement.Escape(recordingName) + "\"/>")
                .Append(string.Format("<SetActiveClip VALUE=\"{0}\"/>", setActiveClip))
                .Append("<Notes VALUE=\"" + notes + "\"/>")
                .Append("<Description VALUE=\"" + description + "\"/>")
                .Append("<DatabasePath VALUE=\"" + databasePath + "\"/>")
                .Append(string.Format("<PacketID VALUE=\"{0}\"/>", packetID))
                .Append(string.Format("<ProcessID VALUE=\"{0}\"/>", processID))
                .Append("</" + commandName + ">");
            return sb.ToString();
        }
    }
}
