namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Step of restoring the codes by e-mail. The second names stand for the same values, since the
/// view model and the modal read one step under either name.
/// </summary>
public enum RecoverCodesState
{
   Default = 0,
   SentPin,
   EnterPin,
   Done,

   EnterEmail = Default,
   CodeSent = SentPin,
   EnterPinCode = EnterPin
}
