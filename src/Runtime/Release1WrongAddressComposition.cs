/*
 * Builds the wrong-address mission service and its presenter over shared story, world and phone
 * services, then relays host load, save and per-frame update events to them; after disposal every
 * relay returns without acting.
 */
namespace OrganizedCrime.Runtime;

public sealed class Release1WrongAddressComposition : IDisposable
{
    private bool _disposed;

    public Release1WrongAddressComposition(
        Release1StoryRuntimeService story,
        Release1.World.IDeliveryMissionWorld world,
        Release1PhoneCallService phone,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(story);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(phone);

        Service = new Release1WrongAddressMissionService(story, world, phone, log);
        // The presenter receives the service, so the service must be created first.
        Presenter = new Release1WrongAddressPresenter(Service, story, log);
    }

    public Release1WrongAddressMissionService Service { get; }

    public Release1WrongAddressPresenter Presenter { get; }

    public void OnLoadComplete()
    {
        if (_disposed)
        {
            return;
        }

        // Feedback is cleared before the service handles the load, so anything shown earlier is
        // dropped first.
        Presenter.ClearFeedback();
        Service.OnLoadComplete();
    }

    public void OnPreLoad()
    {
        if (_disposed)
        {
            return;
        }

        Presenter.ClearFeedback();
        Service.OnPreLoad();
    }

    public void OnSaveStart()
    {
        if (_disposed)
        {
            return;
        }

        Service.OnSaveStart();
    }

    public void OnSaveComplete()
    {
        if (_disposed)
        {
            return;
        }

        Service.OnSaveComplete();
    }

    public void Update()
    {
        if (_disposed)
        {
            return;
        }

        Service.Update();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so a second Dispose returns early; the presenter, which holds the
        // service, is released before it.
        _disposed = true;
        Presenter.Dispose();
        Service.Dispose();
    }
}
