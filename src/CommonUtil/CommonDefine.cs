/*
 * Shared constants: the name of the virtual diskette controller resource, and the uint return
 * codes of management method calls. VMRecover checks merge results against Completed and Started.
 */
namespace CommonUtil
{
	public static class OtherResourceType 
	{
        // disk drive
        public const string DisketteController = "Microsoft Virtual Diskette Controller";

  	}

    // 系统返回值.
    public static class ReturnCode
    {
        /// <summary>
        /// Completed means the call finished at once. Started means an asynchronous job was
        /// launched and must be awaited before success is known.
        /// </summary>
        public const uint Completed = 0;
        public const uint Started = 4096;
        public const uint Failed = 32768;
        public const uint AccessDenied = 32769;
        public const uint NotSupported = 32770;
        public const uint Unknown = 32771;
        public const uint Timeout = 32772;
        public const uint InvalidParameter = 32773;
        public const uint SystemInUse = 32774;
        public const uint InvalidState = 32775;
        public const uint IncorrectDataType = 32776;
        public const uint SystemNotAvailable = 32777;
        public const uint OutofMemory = 32778;
    }	
}
