namespace beltetro.ellaLin.Models.Ip;

public class IpListModel
{
}
