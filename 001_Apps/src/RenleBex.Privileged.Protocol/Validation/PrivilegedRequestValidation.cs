namespace RenleBex.Privileged.Protocol.Validation;

// The validation namespace the service imports; the rules stay in ProtocolValidators, where their callers reach them.
public static class PrivilegedRequestValidation
{
}
