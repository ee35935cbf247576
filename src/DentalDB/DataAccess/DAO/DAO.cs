using DentalDB.DataAccess.Model.Treatment;

namespace DentalDB.DataAccess.DAO
{
    public class GenericHibernateDAO<T, ID>
    {
        /// <summary>Reads the item through the open session, so it can be deleted there.</summary>
        public T GetItem(ID id)
        {
            return HibernateUtil.Instance.GetSession().Get<T>(id);
        }
    }

    public class TreatmentDAO : GenericHibernateDAO<Treatment, long>
    {
    }

    public static class DAOFactory
    {
        public static readonly TreatmentDAO TreatmentDAO = new TreatmentDAO();
    }
}
