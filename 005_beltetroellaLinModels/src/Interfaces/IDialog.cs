namespace beltetro.ellaLin.Models.Interfaces;

public interface IDialog<T>
{
}
