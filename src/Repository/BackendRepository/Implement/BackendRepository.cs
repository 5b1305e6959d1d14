/*
 * Backend repository that adds nothing of its own: every query and write comes from BaseRepository
 * through the shared IDatabaseHelper.
 */
using Repository.BackendRepository.Interface;
using Repository.Helper;

namespace Repository.BackendRepository.Implement
{
    public class BackendRepository : Repository.BaseRepository.Implement.BaseRepository, IBackendRepository
    {
        public BackendRepository(IDatabaseHelper databaseHelper) : base(databaseHelper)
        {
        }
    }
}
