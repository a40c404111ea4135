namespace FirewallStatus
{
	internal enum NfStatus
	{
		NF_STATUS_SUCCESS = 0,
		Success = NF_STATUS_SUCCESS,
		/// <summary>
		/// Zero is success and every failure is negative, so a less-than-zero test catches them
		/// all.
		/// </summary>
		NF_STATUS_FAIL = -1,
		NF_STATUS_INVALID_ENDPOINT_ID = -2,
		NF_STATUS_NOT_INITIALIZED = -3,
		NF_STATUS_IO_ERROR = -4
	}
}
