/*
 * Defines an ObjectId-keyed document whose CreatedAt comes from the timestamp embedded in that
 * ObjectId.
 */
using MongoDB.Bson;
using System;

namespace Service.Mongo.Settings
{
  public interface IDocument
  {
     ObjectId Id { get; set; }

     DateTime CreatedAt { get;}
  }

  public abstract class Document : IDocument
  {
     public ObjectId Id { get; set; }
     public DateTime CreatedAt { get { return Id.CreationTime; } }
  }
}
