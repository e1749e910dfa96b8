using Entities.Pipeline;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;


namespace Entities.JalvorixCaptureTools.SensorHub.Commands
{
    /// <summary>
    /// Specialization of instances of a CommandMessage
    /// </summary>
    public class CommandResponse
    {
        /// <summary>
        /// Was the command succesful or not
        /// </summary>
        public bool succeed { get; private set; }

        /// <summary>
        /// a string of the response in human-readable format
        /// </summary>
        public string info { get; private set; }

        /// <summary>
        /// Data byte[] received in the response that can be further deserialized
        /// </summary>
        public byte[] data { get; private set; }

        /// <summary>
        /// Leaves succeed false and info and data null.
        /// </summary>
        public CommandResponse()
        {

        }

        /// <summary>
        /// With both defaults this also builds a failed response with no info; data stays null.
        /// </summary>
        public CommandResponse(bool succeed = false, string info = null)
        {
            this.succeed = succeed;
            this.info = info;
        }

        public void SetSucceed(bool succeed)
        {
            this.succeed = succeed;
        }

        public void SetInfo(string info)
        {
            this.info = info;
        }

        /// <summary>
        /// The array is stored by reference, not copied.
        /// </summary>
        public void SetData(byte[] data)
        {
            this.data = data;
        }

    }
}
