/*
 * Backend contract made of exactly the IBaseRepository members, with none added.
 */
using Repository.BaseRepository.Interface;

namespace Repository.BackendRepository.Interface
{
    public interface IBackendRepository : IBaseRepository
    {
    }
}
