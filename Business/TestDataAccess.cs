/*
 * Internal class; each instance creates its own DataObject field when it is constructed.
 */
using Service.DataAccess;
using Service.Model;
using Service.Domain.Entities.Queue;

namespace Service.Business
{
    internal class TestDataAccess
    {
        private DataObject dataObject = new DataObject();
        
 
     
        public TestDataAccess()
        {
		}
    }
}
