namespace beltetro.ellaLin.Models.Interfaces;

public interface IAuthService
{
}
