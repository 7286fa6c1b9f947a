namespace NorvaVio.Server
{
    public delegate bool SecurityValidatorDelegate(object validatorUserData, string subPath, HttpRequest request, object sourceUserData);
}
