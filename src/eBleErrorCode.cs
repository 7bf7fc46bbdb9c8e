namespace LibBLE
{
    /// <summary>
    /// Connect returns these as int; sendBufferAsync returns only OK, Write_Characteristic_Not_Found
    /// or Write_Failed.
    /// </summary>
    public enum eBleErrorCode
    {
        OK = 0,
        BLE_Dongle_Not_Found = 1,
        BLE_Device_Not_Found = 2,
        Fail_Get_Gatt_Services = 3,
        Supported_Service_UUID_Not_Found = 4,
        Not_Allowed_Access_Service = 5,
        Fail_Get_Characteristics = 6,
        Fail_Read_Descriptor = 7,
        Write_Characteristic_Not_Found = 8,
        Read_Characteristic_Not_Found = 9,
        Fail_Write_Descriptor = 10,
        Write_Failed = 11,
        UnknownError = 9999
    }

    public enum eBleModule
    {
        Unknown,
        Old,
        ESP32
    }
}
