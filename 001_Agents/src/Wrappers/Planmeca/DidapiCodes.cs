namespace Acquisition_Agent.Wrappers.Planmeca
{
    // Didapi return and status codes under the names the intraoral sensor behavior uses,
    // with the values of the Didapi constants and of DigitalPanCephBehavior.

    public enum Ecode : short
    {
        no_error = Didapi.DIDAPI_OK,
        gen_NoOfDevices = Didapi.DIDAPI_DEV_NOT_PRESENT,
        gen_ImageNotReady = Didapi.DIDAPI_NO_IMAGE_DATA
    }

    public enum EsensorName : short
    {
        SENSORDEXIS = Didapi.DIDAPI_XRAY_INTRA
    }

    public enum EparamName
    {
        IMAGEMODE = Didapi.DIDAPI_PTAG_BINNING
    }

    public enum Edevice_status : short
    {
        WAITING_FOR_IMAGE = Didapi.DIDAPI_OK,
        TIME_OUT = Didapi.DIDAPI_GRAB_TIMEOUT,
        DEVICE_NOT_READY = Didapi.DIDAPI_GRAB_NOT_READY,
        DEVICE_READY_FOR_PREEXPOSURE = Didapi.DIDAPI_GRAB_BUSY,
        WAITING_FOR_END_OF_EXPOSURE = Didapi.DIDAPI_GRAB_DONE
    }

    public enum EimageFormat
    {
        TIFF = Didapi.DIDAPI_TIFF
    }
}
