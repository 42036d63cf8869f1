namespace LandeRen.Foundation.Common.UserMgnt.DTO
{
    /// <summary>
    /// Details of the user on whose behalf a request is made.
    /// </summary>
    public class SOLRAZOUserAuthDetails
    {
    }
}
