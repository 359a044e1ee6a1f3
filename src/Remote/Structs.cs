/*
 * Plain data carriers with no behaviour. DatabaseHdrType, with its nested RecordListType, and the
 * record and resource entries hold raw numeric header and index values. DBSItemType,
 * DeviceInfoType and SyncInfoType hold summaries whose names and dates are strings.
 */
using System;

namespace Remote
{
	public enum DeviceType
	{
		/// <summary>
		/// Palm is set to 1 explicitly, so a default DeviceType of 0 matches no named member.
		/// </summary>
		Palm=1
	}

	public struct DBSItemType
	{
		public String name;
		public uint lid;
		public string crid;
		public string type;
		public uint numRecs;
		public uint size;
		public UInt16 attr;
		public String created;
		public String modified;
		public String backup;
	}

	public struct DatabaseHdrType
	{
		/// <summary>
		/// name, type and creator are array references, so copying the header shares their contents
		/// rather than duplicating them.
		/// </summary>
		public char[] name;
		public UInt16 attributes;
		public UInt16 version;
		public UInt32 creationDate;
		public UInt32 modificationDate;
		public UInt32 lastBackupDate;
		public UInt32 modificationNumber;
		public UInt32 appInfoID;
		public UInt32 sortInfoID;
		public char[] type;
		public char[] creator;
		public UInt32 uniqueIDSeed;
		public RecordListType recordList;
	}

	public struct RecordListType 
	{
		public UInt32 nextRecordListID;
		public UInt16 numRecords;
		public UInt16 firstEntry;
	}	
								 
	public struct RecordEntryType
	{
		public UInt32 localChunkID;
		public byte attributes;
		public byte[] uniqueID;
	}

	public struct ResourceEntryType
	{
		public UInt32 type;
		public UInt16 id;
		public UInt32 localChunkID;
	}

	/// <summary>
	/// With no access modifier, DeviceInfoType and SyncInfoType are internal to the assembly,
	/// unlike the public types above.
	/// </summary>
	struct DeviceInfoType
	{
		public UInt32 memTotal;
		public UInt32 memFree;
		public UInt32 memChunk;
		public String name;
		public string serial;
		public string company;
		public string device;
		public string mac;
		public UInt16 verBuild;
		public UInt16 width;
		public UInt16 height;
		public byte bitDepth;
		public byte color;
		public byte verInfo;
		public byte verMajor;
		public byte verMinor;
		public byte verFix;
		public byte verStage;
		public byte pixelSampling;
	}

	struct SyncInfoType
	{
		public int logLen;

		public Int16 syncState;
		public string lastSucSync;
		public string lastSync;
		public String name;
		public String log;
	}

}
