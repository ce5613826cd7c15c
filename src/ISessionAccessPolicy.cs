/*
 * Contract for the checks required before a session starts or continues.
 */
namespace IdleOnDuty;

public interface ISessionAccessPolicy
{
    void DemandStart();
    void DemandContinue();
}
