/*
 * Defines a base exception for opening a scene, whose protected constructor lets only subclasses
 * create it. It also defines two subclasses that build their messages from a team id mismatch or a
 * missing scene id.
 */
using System;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Exceptions;

public class OpenSceneException : Exception
{
    protected OpenSceneException(string message, Exception? innerException = null) : base(message, innerException) { }
}

public class TeamMismatchException : OpenSceneException
{
    public TeamMismatchException(TeamId expected, TeamId actual) : base($"Invalid team id provided: {actual}. Expected: {expected}") { }
}

public class SceneNotFoundException : OpenSceneException
{
    public SceneNotFoundException(SceneId sceneId) : base($"Scene with id '{sceneId}' does not exist in projectScenes.") { }
}
