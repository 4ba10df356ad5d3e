using System;

namespace FenveRen.Utilities
{
	/// <summary>
	/// One event pushed by the server: what happened (Type), to which item, folder or user (Url),
	/// and a state such as a user's presence (Status).
	/// </summary>
	public class Notification
	{
		public enum CALLBACKTYPE
		{
			kMapiServerConnectionChange,
			kMapiServerItemNew,
			kMapiServerItemStore,
			kMapiServerItemRemoved,
			kMapiServerItemRead,
			kMapiServerFolderChange,
			kMapiServerFolderStore,
			kMapiServerFolderNew,
			kMapiServerFolderRead,
			kMapiServerFolderParentChange,
			kMapiServerFolderNameChange,
			kMapiServerFolderRemove,
			kMapiServerFolderMove
		}

		public CALLBACKTYPE Type;
		public string Url = "";
		public int Status;
	}
}
